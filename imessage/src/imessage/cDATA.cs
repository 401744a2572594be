/*
 * Carries one message's fields from the command line to the XML file, where XmlSerializer writes
 * its public fields.
 */
using System;

namespace imessage
{
    public enum msgEncoding     { unicode, utf8, g437 }

    public class cDATA 
    {
        public String progname = null, userid = null, message = null, subject = null;
        public String[] files = null;
        /// <summary>
        /// Defaults to unicode when no encoding switch is given.
        /// </summary>
        public msgEncoding me;

        /// <summary>
        /// Grows the array by one element per call, keeping the order and any duplicates.
        /// </summary>
        public void AddFile(String s1)
        {
            if(files!=null)
            {
                int l=files.Length;
                String[] files2 = new String[l+1];
                Array.Copy(files, files2, l);
                files = files2;
                files[l] = s1;
            }
            else
            {
                files = new String[1];
                files[0] = s1;
            }
        }
    }
}
