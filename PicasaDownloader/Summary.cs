/*
 * A thread-safe list of error rows is shared by Add, Clear and HasMessages under one lock.
 * ResizeColumns rebuilds the list view from every row kept so far, so rows added after a call show
 * only on the next call.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace PicasaDownloader {
  /// <summary>
  /// Lists what went wrong in a download: a row per Add with its album, file and message.
  /// </summary>
  public class Summary : Form {
    private ListView listView1;
    private ColumnHeader AlbumColumn;
    private ColumnHeader FileColumn;
    private ColumnHeader MessageColumn;
    private Button CloseBtn;
    // Add runs on the download's worker thread, so it only keeps the row here; ResizeColumns,
    // on the window's thread, puts the rows into the list view.
    private List<string[]> messages = new List<string[]>();

    public Summary() {
      InitializeComponent();
    }

    public void Add(string album, string file, string message) {
      lock (messages) {
        messages.Add(new string[] { album, file, message });
      }
    }

    public void Clear() {
      lock (messages) {
        messages.Clear();
      }
    }

    public bool HasMessages() {
      lock (messages) {
        return messages.Count > 0;
      }
    }

    public void ResizeColumns() {
      listView1.BeginUpdate();
      listView1.Items.Clear();
      lock (messages) {
        foreach (string[] message in messages)
          listView1.Items.Add(new ListViewItem(message));
      }
      // A width of -2 sizes each column to the longer of its header and its widest entry, so this
      // step has to come after the items are filled in.
      foreach (ColumnHeader ch in listView1.Columns)
        ch.Width = -2;
      listView1.EndUpdate();
    }

    private void InitializeComponent() {
      this.listView1 = new System.Windows.Forms.ListView();
      this.AlbumColumn = new System.Windows.Forms.ColumnHeader();
      this.FileColumn = new System.Windows.Forms.ColumnHeader();
      this.MessageColumn = new System.Windows.Forms.ColumnHeader();
      this.CloseBtn = new System.Windows.Forms.Button();
      this.SuspendLayout();
      // 
      // listView1
      // 
      this.listView1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                  | System.Windows.Forms.AnchorStyles.Left)
                  | System.Windows.Forms.AnchorStyles.Right)));
      this.listView1.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.AlbumColumn,
            this.FileColumn,
            this.MessageColumn});
      this.listView1.FullRowSelect = true;
      this.listView1.Location = new System.Drawing.Point(12, 12);
      this.listView1.Name = "listView1";
      this.listView1.Size = new System.Drawing.Size(560, 209);
      this.listView1.TabIndex = 0;
      this.listView1.UseCompatibleStateImageBehavior = false;
      this.listView1.View = System.Windows.Forms.View.Details;
      // 
      // AlbumColumn
      // 
      this.AlbumColumn.Text = "Album";
      // 
      // FileColumn
      // 
      this.FileColumn.Text = "File";
      // 
      // MessageColumn
      // 
      this.MessageColumn.Text = "Message";
      // 
      // CloseBtn
      // 
      this.CloseBtn.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
      this.CloseBtn.DialogResult = System.Windows.Forms.DialogResult.OK;
      this.CloseBtn.Location = new System.Drawing.Point(497, 227);
      this.CloseBtn.Name = "CloseBtn";
      this.CloseBtn.Size = new System.Drawing.Size(75, 23);
      this.CloseBtn.TabIndex = 1;
      this.CloseBtn.Text = "Close";
      this.CloseBtn.UseVisualStyleBackColor = true;
      // 
      // Summary
      // 
      this.AcceptButton = this.CloseBtn;
      this.CancelButton = this.CloseBtn;
      this.ClientSize = new System.Drawing.Size(584, 262);
      this.Controls.Add(this.listView1);
      this.Controls.Add(this.CloseBtn);
      this.Name = "Summary";
      this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Show;
      this.Text = "Summary";
      this.ResumeLayout(false);
    }
  }
}
