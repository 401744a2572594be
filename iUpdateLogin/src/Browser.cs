/*
 * Opens a window with a read-only text box listing a response's program, version, server and each
 * file's URL. While the window is open, the owner's TheList entry for that program has BrowserOpen
 * set, and the list is saved; on close the flag is cleared and the owner drops the form.
 */
using System;
using System.Text;
using System.Windows.Forms;
using com.bratanix;

namespace iUpdateLogin {
/// <summary>
/// Shows the new version it was opened for, and marks its entry in the tray's list as open
/// while it is shown.
/// </summary>
public class Browser : Form {
    private iUpdateLogin owner;
    public string Program;

    public Browser(iUpdateLogin owner, ResponseObject ro) {
        this.owner= owner;
        // This is set before SetBrowserOpen runs because it is the key that method looks up in
        // TheList.
        Program= ro.Program;
        Text= string.Format("{0} {1}", ro.Program, ro.Version);
        StringBuilder sb= new StringBuilder();
        sb.AppendFormat("Program: {0}\r\nVersion: {1}\r\nServer: {2}\r\n", ro.Program, ro.Version, ro.BaseUrl);
        foreach(ResponseFileData rfd in ro.Data) {
            sb.AppendFormat("\r\n{0}", rfd.Url);
        }
        TextBox tb= new TextBox();
        tb.Multiline= tb.ReadOnly= true;
        tb.ScrollBars= ScrollBars.Both;
        tb.Dock= DockStyle.Fill;
        tb.Text= sb.ToString();
        Controls.Add(tb);
        SetBrowserOpen(true);
        FormClosed+= delegate {
            SetBrowserOpen(false);
            owner.RemoveForm(this);
        };
    }

    private void SetBrowserOpen(bool open) {
        NotificationObject no;
        // If a program has no entry, nothing changes and the list is not saved.
        if(owner.TheList.TryGetValue(Program, out no)) {
            no.BrowserOpen= open;
            owner.SaveTheList();
        }
    }
}
}
