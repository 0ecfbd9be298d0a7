/*
 * Enums for the authentication result, contact kind and client platform, each with explicit
 * numeric values; contact kinds are grouped by tens.
 */
using System.Runtime.Serialization;
using Plugin.DeviceInfo.Abstractions;
using Plugin.DeviceInfo;

namespace quanoZa.Helpers
{
	[DataContract]
	public enum AuthState
	{
		/// <summary>
		/// EnumMember makes data-contract serialization write these members as the strings "0" and
		/// "1".
		/// </summary>
		[EnumMember (Value = "0")]
		Success = 0,
		[EnumMember (Value = "1")]
		Invalid = 1
	}

	public enum ContactKind {
		PrivateThread = 10,
		PrivateBotThread = 11,
		GroupThread = 20,
		GroupBroadcastThread = 21,
		GroupUnit = 30
	}

	public enum ClientPlatform {
		Web = 0,
		Android = 1,
		iOS = 2
	}
}
