/*
 * Builds a fixed-size About dialog showing Application.ProductVersion. The OK button returns
 * DialogResult.OK and is the AcceptButton, so a click or Enter closes a modal showing.
 */
using System;
using System.Windows.Forms;

namespace iUpdateLogin {
/// <summary>
/// The About dialog: product name, version and an OK button.
/// </summary>
public class FormAbout : Form {
    public FormAbout() {
        Text= "About";
        FormBorderStyle= FormBorderStyle.FixedDialog;
        MaximizeBox= MinimizeBox= false;
        ClientSize= new System.Drawing.Size(260, 110);
        Label l= new Label();
        l.SetBounds(12, 12, 236, 40);
        l.Text= string.Format("ZALTALIN iUpdate\r\nVersion {0}", Application.ProductVersion);
        Button ok= new Button();
        ok.SetBounds(173, 75, 75, 23);
        ok.Text= "OK";
        ok.DialogResult= DialogResult.OK;
        AcceptButton= ok;
        Controls.Add(l);
        Controls.Add(ok);
    }
}
}
