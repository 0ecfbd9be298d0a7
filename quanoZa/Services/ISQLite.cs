/*
 * Declares database path lookup, with a default path and one per file name.
 */
namespace quanoZa.Services {
	public interface ISQLite {
		string GetDatabasePath ();
		string GetDatabasePath (string filename);
	}
}
