/*
 * Error details given as a class and a name.
 */
namespace quanoZa.Models
{
    public class ChatError
    {
        #region Fields

        public string Class;

        public string Name;

        #endregion
    }
}
