/*
 * Reads command-line switches into a cDATA, then creates the next numbered folder under the common
 * application data folder. It copies each existing attachment into that folder under a name that
 * does not clash, and finally writes the cDATA as ~imessage.xml in the same folder. The folder
 * number is chosen before any file is copied, so one run fills one new folder. A copy or
 * serialization error is shown in a message box and ends the run at once, leaving the folder
 * partly filled.
 */
using System;

using System.IO;
using System.Xml.Serialization;
using System.Windows.Forms;

namespace imessage
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            process_args();
        }

        public static void process_args()
        {
            String[] args = Environment.GetCommandLineArgs();
            int i;

            cDATA cdata = new cDATA();
            // Index 0 is the program path, so scanning starts at 1. A switch that takes a value
            // consumes the next argument by advancing i; if that switch is the last argument, it
            // has no value and is skipped.
            for (i = 1; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "-u":
                        if (i >= args.Length - 1) continue;
                        cdata.userid = args[i + 1];
                        i++;
                        break;
                    case "-m":
                        if (i >= args.Length - 1) continue;
                        cdata.message = args[i + 1];
                        i++;
                        break;
                    case "-s":
                        if (i >= args.Length - 1) continue;
                        cdata.subject= args[i + 1];
                        i++;
                        break;
                    case "-f":
                        if (i >= args.Length - 1) continue;
                        cdata.AddFile(args[i + 1]);
                        i++;
                        break;
                    case "-437":
                        cdata.me = msgEncoding.g437;
                        break;
                    case "-utf8":
                        cdata.me = msgEncoding.utf8;
                        break;
                    default:
                        // Only the first argument that is not a known switch becomes progname,
                        // lowercased; later ones are ignored.
                        if (cdata.progname == null) cdata.progname = args[i].ToLower();
                        break;
                }
            }

            // Without -u, the current Windows user name is used.
            if (cdata.userid == null) cdata.userid = Environment.UserName;
            String path_1 = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            path_1 += @"\BrataNix\imessage";
            if(!Directory.Exists(path_1)) Directory.CreateDirectory(path_1);

            //detect directory:
            String[] dirs = Directory.GetDirectories(path_1);
            int v;
            int c=0;

            // Folder names that are not integers make ToInt32 throw and are skipped. With folders
            // 3, 7 and tmp, c ends at 7 and the new folder is 8; with no numbered folders it is 1.
            for (i = 0; i < dirs.Length; i++)
            {
                    try
                    {
                        v=System.Convert.ToInt32(Path.GetFileName(dirs[i]));
                        if (v > c) c = v;
                    }catch{}
            }

            path_1 +=String.Format(@"\{0}",c + 1);
            Directory.CreateDirectory(path_1);


            //copy files
            if (cdata.files!=null)
            {
                String name,dest_ext,pp;
                int count2;
                for (i = 0; i < cdata.files.Length;i++)
                {
                    count2 = 1;
                    // Attachments that do not exist are skipped silently, but their paths stay in
                    // cdata.files and still reach the XML, which records the source paths rather
                    // than the copied ones.
                    if (File.Exists(cdata.files[i]))
                    {
                        name = Path.GetFileNameWithoutExtension(cdata.files[i]);
                        dest_ext = Path.GetExtension(cdata.files[i]);


                        pp = path_1+@"\"+name+dest_ext ;
                        // A clashing name gets a counter starting at 2: if a.txt is taken, the
                        // copy becomes a2.txt, then a3.txt.
                        while (File.Exists(pp))
                        {
                            pp = path_1 + String.Format(@"\{0}{1}{2}", name, count2 = count2 + 1, dest_ext);
                        }
                        try
                        {
                            File.Copy(cdata.files[i], pp, true);
                        }catch (Exception exc)
                        {
                            // the XML would name an attachment that was never copied
                            MessageBox.Show(exc.Message);
                            return;
                        }
                    }

                }
            }


            //serialize to XML:
            String path_2 = path_1+@"\~imessage.xml";
            try
            {
                XmlSerializer mySerializer =
                    new XmlSerializer(typeof(cDATA));
                // To write to a file, create a StreamWriter object.
                using (StreamWriter myWriter =
                    new StreamWriter(path_2))
                {
                    try
                    {
                        mySerializer.Serialize(myWriter, cdata);
                    }
                    catch (Exception exc)
                    {
                        MessageBox.Show(exc.Message);
                        return;
                    }
                    myWriter.Close();
                }
            }
            catch (Exception ex2)
            {
                MessageBox.Show(ex2.Message);
                return;
            }

        }
    }
}
