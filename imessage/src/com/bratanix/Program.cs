/*
 * Collects a message from command-line switches into a cDATA object, stages it in a new numbered
 * folder under the common application data directory, and saves it there as XML. Arguments are
 * parsed first. The folder is then created one above the highest numeric folder name already
 * present. Each attached file is copied into it, with files over 256 KB split into numbered
 * pieces. The XML is written last and holds the rewritten file names. Errors while copying or
 * serializing are shown in a message box and end processing.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Xml.Serialization;
using System.IO;

namespace com.bratanix
{    
    /// <summary>
    /// Text encoding recorded with the message; a new cDATA holds unicode unless -437 or -utf8 is
    /// given.
    /// </summary>
    public enum msgEncoding
    {
        unicode = 0, utf8 = 1, g437 = 2
    }

    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Program.process_args();    
        }

        public static void process_args()
        {
            string[] l;
            // Element 0 is the executable path, so the loop below starts at 1.
            l = Environment.GetCommandLineArgs();

            int i;
            // create message data structure
            cDATA d = new cDATA();

            // get arguments
            for (i = 1; i < l.Length; i++)
            {
                switch (l[i])
                {
                    // Each value switch consumes the next argument and skips over it; given as the
                    // last argument it has no value and is ignored.
                    case "-u":
                        // user
                        if (i < l.Length - 1)
                        {
                            d.userid = l[i + 1];
                            i++;
                        }
                        break;
                    case "-m":
                        // message
                        if (i < l.Length - 1)
                        {
                            d.message = l[i + 1];
                            i++;
                        }
                        break;
                    case "-s":
                        // subject
                        if (i < l.Length - 1)
                        {
                            d.subject = l[i + 1];
                            i++;
                        }
                        break;
                    case "-f":
                        // file
                        if (i < l.Length - 1)
                        {
                            d.AddFile(l[i + 1]);
                            i++;
                        }
                        break;
                    case "-437":
                        // use Code Page 437
                        d.me = msgEncoding.g437;
                        break;
                    case "-utf8":
                        // use UTF-8
                        d.me = msgEncoding.utf8;
                        break;
                    // Every unrecognized argument lands here, but only the first is kept,
                    // lowercased, as the program name.
                    default:
                        // program name
                        if (d.progname == null)
                        {
                            d.progname = l[i].ToLower();
                        }
                        break;
                }
            }
            // Falls back to the account name of the current process when -u was absent.
            if (d.userid == null)
            {
                d.userid = Environment.UserName;
            }
            // save message data structure
            // get local path 
            string ldata = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) +
                "\\BrataNix\\imessage";
            // create directory
            if (!Directory.Exists(ldata))
            {
                Directory.CreateDirectory(ldata);
            }
            // Subfolder names that parse as integers compete for highest; others throw in Convert
            // and are skipped by the empty catch. With folders 1, 3 and tmp the new folder is 4;
            // with none it is 1.
            string[] targDirs = Directory.GetDirectories(ldata);
            int number,highest=0; 
            for (int ii = 0; ii < targDirs.Length; ii++)
            {
                try
                {
                    number = Convert.ToInt32(Path.GetFileName(targDirs[ii]));
                    if (number > highest)
                    {
                        highest = number;
                    }
                }
                catch { }
            }
            ldata+=String.Format("\\{0}",highest+1);
            Directory.CreateDirectory(ldata);

            String st,fil,suffix,dest;
            // we need to change the filenames in d object
            // we have to copy files to local data directory too
            if (d.files != null)
            {                
                // Split threshold of 256 KB (262144 bytes); a file of exactly this size is copied
                // whole.
                int sz = 262144;
                // The requested paths are copied out and d.files is cleared so it can be refilled
                // with the staged names.
                List<string> sources = new List<string>();
                sources.AddRange(d.files);
                d.files.Clear();
                for (int ii = 0; ii < sources.Count; ii++)
                {
                    // Paths that do not exist are skipped without a message; ii still advances, so
                    // later files keep their argument position as their name prefix.
                    if (File.Exists(sources[ii]))
                    {

                        FileInfo fi = new FileInfo(sources[ii]);
                        int len = Convert.ToInt32(fi.Length);
                        fil = Path.GetFileNameWithoutExtension(sources[ii]);
                        suffix = Path.GetExtension(sources[ii]);
                        // Piece count k is the length divided by sz rounded up: 600000 bytes gives
                        // 3 pieces of 262144, 262144 and 75712 bytes.
                        if (len > sz)
                        {
                            // more than sz ? break it
                            int k = Convert.ToInt32(Math.Ceiling((double)len / sz));
                            // make k pieces
                            int bytes_left=len;
                            BinaryReader br_source=new BinaryReader(File.Open(sources[ii], FileMode.Open));
                            try
                            {
                                for (int n = 0; n < k; n++)
                                {
                                    // Piece name is @, source index, 1-based piece number, piece
                                    // count, then the original name and extension, e.g.
                                    // @0_2_3_report.pdf.
                                    st = string.Format("@{0}_{1}_{2}_{3}{4}", ii, n + 1, k, fil, suffix);
                                    dest = ldata + "\\" + st;
                                        
                                    // read the file
                                    // and write a new one
                                    
                                    int toread = bytes_left;
                                    if (toread > sz)
                                    {
                                        toread = sz;                                        
                                    }
                                    else if (toread == 0)
                                    {
                                        break;
                                    }
                                    FileStream fs = File.Create(dest);
                                    try
                                    {
                                        fs.Write(br_source.ReadBytes(toread), 0, toread);
                                    }
                                    catch (Exception ex)
                                    {
                                        // a broken piece is not staged: the message is not written
                                        MessageBox.Show(ex.Message);
                                        return;
                                    }
                                    finally
                                    {
                                        fs.Close();
                                    }
                                   
                                    d.files.Add(st);
                                    // bytes_left shrinks by each piece, so the last piece reads
                                    // only the remainder.
                                    bytes_left -= toread;
                                }
                            }
                            catch (Exception ex)
                            {
                                // Catches errors raised outside the per-piece handler; the finally
                                // still closes the reader before returning.
                                MessageBox.Show(ex.Message);
                                return;
                            }
                            finally
                            {
                                br_source.Close();
                            }
                        }
                        else
                        {
                            // if file length is less than 256 K we don't need to break it
                            st = String.Format("{0}_{1}{2}", ii, fil, suffix);
                            // Unsplit copies are named by source index and original name, e.g.
                            // 1_notes.txt.
                            dest = ldata + "\\" + st;
                            try
                            {
                                // Overwrite is allowed; a copy failure is shown and the message
                                // is not written.
                                File.Copy(sources[ii], dest, true);
                                d.files.Add(dest);
                            }
                            catch (Exception ex)
                            {
                                MessageBox.Show(ex.Message);
                                return;
                            }
                        }

                    }
                }
                
            }
            // Reached only after every file is staged; any earlier failure returns first and
            // leaves the numbered folder without this file.
            string sf = ldata + "\\~imessage.xml";

            try
            {

                // XmlSerializer writes cDATA's public fields, including the staged file list and
                // the encoding.
                XmlSerializer serializer = new XmlSerializer(typeof(cDATA));
                using (StreamWriter sw = new StreamWriter(sf))
                {
                    try
                    {
                        serializer.Serialize(sw, d);
                    }
                    catch(Exception ex)
                    {
                        MessageBox.Show(ex.Message);
                        return;
                    }
                    sw.Close();
                }
            }
            catch(Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }
         
    }
}
