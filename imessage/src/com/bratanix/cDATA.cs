/*
 * Holds one message's program name, user, text, subject, encoding and attached file names as
 * public fields for XML serialization.
 */
using System.Collections.Generic;

namespace com.bratanix
{
	public class cDATA
	{
		public int msgid;
		public string progname;
		public string userid;
		public string message;
		public string subject;
		public msgEncoding me;
		public List<string> files;
		public cDATA()
		{
			this.files = new List<string>();
		}
		
		public void AddFile(string s1)
		{
			this.files.Add(s1);
		}
	}
}
