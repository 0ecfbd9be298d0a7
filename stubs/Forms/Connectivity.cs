// Stand-in for Plugin.Connectivity: CrossConnectivity.Current.IsConnected and ConnectivityChanged. The network
// starts connected; SetConnected (for the console device and tests) switches it and raises the event.
using System;
using Plugin.Connectivity.Abstractions;

namespace Plugin.Connectivity
{
    public static class CrossConnectivity
    {
        /// <summary>
        /// Current is typed as the concrete class here; in Plugin.Connectivity it is the
        /// IConnectivity interface.
        /// </summary>
        public static ConnectivityImplementation Current { get; } = new ConnectivityImplementation();

        public static void SetConnected(bool connected)
        {
            Current.Set(connected);
        }
    }

    public class ConnectivityImplementation
    {
        volatile bool connected = true;

        internal ConnectivityImplementation()
        {
        }

        public bool IsConnected
        {
            get { return connected; }
        }

        public event EventHandler<ConnectivityChangedEventArgs> ConnectivityChanged;

        internal void Set(bool value)
        {
            if (connected == value)
            {
                return;
            }
            connected = value;
            ConnectivityChanged?.Invoke(this, new ConnectivityChangedEventArgs(value));
        }
    }
}

namespace Plugin.Connectivity.Abstractions
{
    public class ConnectivityChangedEventArgs : EventArgs
    {
        public ConnectivityChangedEventArgs(bool isConnected)
        {
            IsConnected = isConnected;
        }

        public bool IsConnected { get; }
    }
}
