/*
 * Declares REST operations: listing domains, signup, resetting and updating the password, and file
 * transfer, where UploadFile takes a url such as the one GetUploadUrl returns.
 */
using quanoZa.Models;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace quanoZa.Services {
	public interface IRestServices {
		Task<List<ChatDomain>> GetDomains ();
		Task<string> GetDownloadUrl (string id, string container, string id1, string id2);
		Task<string> GetUploadUrl (string id, string container, string id1, string id2);
		string UploadFile (string fileName, string url, Stream file);
		Task<string> GetUrlAndDownload (string fileName, ChatMessage msg);
		Task<User> Signup ();
		Task<bool> ResetPswd ();
		Task<string> UpdatePswd (string newPswd);
	}
}
