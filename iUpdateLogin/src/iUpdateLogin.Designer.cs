namespace iUpdateLogin {
partial class iUpdateLogin {
    private System.ComponentModel.IContainer components = null;

    protected override void Dispose(bool disposing) {
        if(disposing && (components != null)) {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    private void InitializeComponent() {
        this.components = new System.ComponentModel.Container();
        System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(iUpdateLogin));
        this.ico = new System.Windows.Forms.NotifyIcon(this.components);
        this.cm = new System.Windows.Forms.ContextMenuStrip(this.components);
        this.CheckNow = new System.Windows.Forms.ToolStripMenuItem();
        this.toolStripMenuItem2 = new System.Windows.Forms.ToolStripMenuItem();
        this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
        this.snv = new System.Windows.Forms.ToolStripMenuItem();
        this.idu = new System.Windows.Forms.ToolStripMenuItem();
        this.toolStripSeparator3 = new System.Windows.Forms.ToolStripSeparator();
        this.frd = new System.Windows.Forms.ToolStripMenuItem();
        this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
        this.toolStripMenuItem3 = new System.Windows.Forms.ToolStripMenuItem();
        this.exitToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
        this.bg = new System.ComponentModel.BackgroundWorker();
        this.t = new System.Windows.Forms.Timer(this.components);
        this.t1 = new System.Windows.Forms.Timer(this.components);
        this.statusStrip1 = new System.Windows.Forms.StatusStrip();
        this.menuStrip1 = new System.Windows.Forms.MenuStrip();
        this.fileToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
        this.exitToolStripMenuItem1 = new System.Windows.Forms.ToolStripMenuItem();
        this.cm.SuspendLayout();
        this.menuStrip1.SuspendLayout();
        this.SuspendLayout();
        // 
        // ico
        // 
        this.ico.BalloonTipIcon = System.Windows.Forms.ToolTipIcon.Info;
        this.ico.BalloonTipText = "New version available! Click here to see it.";
        this.ico.BalloonTipTitle = "ZALTALIN iUpdate";
        this.ico.ContextMenuStrip = this.cm;
        this.ico.Icon = ((System.Drawing.Icon)(resources.GetObject("ico.Icon")));
        this.ico.Text = "ZALTALIN iUpdate";
        this.ico.Visible = true;
        this.ico.BalloonTipClicked += new System.EventHandler(this.ico_BalloonTipClicked);
        // 
        // cm
        // 
        this.cm.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.CheckNow,
            this.toolStripMenuItem2,
            this.toolStripSeparator2,
            this.snv,
            this.idu,
            this.toolStripSeparator3,
            this.frd,
            this.toolStripSeparator1,
            this.toolStripMenuItem3,
            this.exitToolStripMenuItem});
        this.cm.Name = "cm";
        this.cm.Size = new System.Drawing.Size(287, 198);
        // 
        // CheckNow
        // 
        this.CheckNow.Name = "CheckNow";
        this.CheckNow.Size = new System.Drawing.Size(286, 22);
        this.CheckNow.Text = "Check now!";
        this.CheckNow.Click += new System.EventHandler(this.CheckNow_Click);
        // 
        // toolStripMenuItem2
        // 
        this.toolStripMenuItem2.Name = "toolStripMenuItem2";
        this.toolStripMenuItem2.Size = new System.Drawing.Size(286, 22);
        this.toolStripMenuItem2.Text = "Check every 10 minutes for the next hour";
        this.toolStripMenuItem2.Click += new System.EventHandler(this.toolStripMenuItem2_Click);
        // 
        // toolStripSeparator2
        // 
        this.toolStripSeparator2.Name = "toolStripSeparator2";
        this.toolStripSeparator2.Size = new System.Drawing.Size(283, 6);
        // 
        // snv
        // 
        this.snv.Enabled = false;
        this.snv.Name = "snv";
        this.snv.Size = new System.Drawing.Size(286, 22);
        this.snv.Text = "Show new &versions";
        this.snv.Click += new System.EventHandler(this.NewVersionItem_Click);
        // 
        // idu
        // 
        this.idu.Enabled = false;
        this.idu.Name = "idu";
        this.idu.Size = new System.Drawing.Size(286, 22);
        this.idu.Text = "Install downloaded &update(s)";
        // 
        // toolStripSeparator3
        // 
        this.toolStripSeparator3.Name = "toolStripSeparator3";
        this.toolStripSeparator3.Size = new System.Drawing.Size(283, 6);
        // 
        // frd
        // 
        this.frd.Enabled = false;
        this.frd.Name = "frd";
        this.frd.Size = new System.Drawing.Size(286, 22);
        this.frd.Text = "Force &re-download";
        // 
        // toolStripSeparator1
        // 
        this.toolStripSeparator1.Name = "toolStripSeparator1";
        this.toolStripSeparator1.Size = new System.Drawing.Size(283, 6);
        // 
        // toolStripMenuItem3
        // 
        this.toolStripMenuItem3.Name = "toolStripMenuItem3";
        this.toolStripMenuItem3.Size = new System.Drawing.Size(286, 22);
        this.toolStripMenuItem3.Text = "A&bout";
        this.toolStripMenuItem3.Click += new System.EventHandler(this.toolStripMenuItem3_Click);
        // 
        // exitToolStripMenuItem
        // 
        this.exitToolStripMenuItem.Name = "exitToolStripMenuItem";
        this.exitToolStripMenuItem.Size = new System.Drawing.Size(286, 22);
        this.exitToolStripMenuItem.Text = "E&xit";
        this.exitToolStripMenuItem.Click += new System.EventHandler(this.exitToolStripMenuItem_Click);
        // 
        // bg
        // 
        this.bg.WorkerSupportsCancellation = true;
        this.bg.DoWork += new System.ComponentModel.DoWorkEventHandler(this.bg_DoWork);
        // 
        // t
        // 
        this.t.Interval = TIME_BETWEEN_NOTIFICATIONS;
        this.t.Tick += new System.EventHandler(this.t_Tick);
        // 
        // t1
        // 
        this.t1.Tick += new System.EventHandler(this.t1_Tick);
        // 
        // statusStrip1
        // 
        this.statusStrip1.Location = new System.Drawing.Point(0, 244);
        this.statusStrip1.Name = "statusStrip1";
        this.statusStrip1.Size = new System.Drawing.Size(292, 22);
        this.statusStrip1.TabIndex = 1;
        this.statusStrip1.Text = "statusStrip1";
        // 
        // menuStrip1
        // 
        this.menuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.fileToolStripMenuItem});
        this.menuStrip1.Location = new System.Drawing.Point(0, 0);
        this.menuStrip1.Name = "menuStrip1";
        this.menuStrip1.Size = new System.Drawing.Size(292, 24);
        this.menuStrip1.TabIndex = 2;
        this.menuStrip1.Text = "menuStrip1";
        // 
        // fileToolStripMenuItem
        // 
        this.fileToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.exitToolStripMenuItem1});
        this.fileToolStripMenuItem.Name = "fileToolStripMenuItem";
        this.fileToolStripMenuItem.Size = new System.Drawing.Size(35, 20);
        this.fileToolStripMenuItem.Text = "&File";
        // 
        // exitToolStripMenuItem1
        // 
        this.exitToolStripMenuItem1.Name = "exitToolStripMenuItem1";
        this.exitToolStripMenuItem1.Size = new System.Drawing.Size(152, 22);
        this.exitToolStripMenuItem1.Text = "E&xit";
        this.exitToolStripMenuItem1.Click += new System.EventHandler(this.exitToolStripMenuItem_Click);
        // 
        // iUpdateLogin
        // 
        this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
        this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        this.ClientSize = new System.Drawing.Size(292, 266);
        this.Controls.Add(this.statusStrip1);
        this.Controls.Add(this.menuStrip1);
        this.Name = "iUpdateLogin";
        this.Text = "iUpdateLogin";
        this.SizeChanged += new System.EventHandler(this.iUpdateLogin_SizeChanged);
        this.Shown += new System.EventHandler(this.iUpdateLogin_Shown);
        this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.iUpdateLogin_FormClosing);
        this.cm.ResumeLayout(false);
        this.menuStrip1.ResumeLayout(false);
        this.menuStrip1.PerformLayout();
        this.ResumeLayout(false);
        this.PerformLayout();
    }

    private System.Windows.Forms.NotifyIcon ico;
    private System.Windows.Forms.ContextMenuStrip cm;
    private System.Windows.Forms.ToolStripMenuItem exitToolStripMenuItem;
    private System.ComponentModel.BackgroundWorker bg;
    private System.Windows.Forms.ToolStripMenuItem snv;
    private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
    private System.Windows.Forms.ToolStripMenuItem idu;
    private System.Windows.Forms.ToolStripMenuItem CheckNow;
    private System.Windows.Forms.ToolStripMenuItem toolStripMenuItem2;
    private System.Windows.Forms.ToolStripSeparator toolStripSeparator2;
    private System.Windows.Forms.Timer t;
    private System.Windows.Forms.ToolStripMenuItem frd;
    private System.Windows.Forms.ToolStripMenuItem toolStripMenuItem3;
    private System.Windows.Forms.Timer t1;
    private System.Windows.Forms.StatusStrip statusStrip1;
    private System.Windows.Forms.MenuStrip menuStrip1;
    private System.Windows.Forms.ToolStripMenuItem fileToolStripMenuItem;
    private System.Windows.Forms.ToolStripMenuItem exitToolStripMenuItem1;
    private System.Windows.Forms.ToolStripSeparator toolStripSeparator3;
}
}
