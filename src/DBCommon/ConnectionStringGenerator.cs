/*
 * Edits the SQL Server connection settings kept in DbConnection.config. When the form opens it
 * fills its fields from that file, decoding the stored password. The test button builds a
 * connection string from the fields and tries to open it. The OK button writes the fields back as
 * a one-row DataSet in XML, with the password passed through EncryptPassword. Checking the
 * blank-password box empties the password, and an empty stored password re-checks the box on the
 * next load; clsDbCommon reads the same file and decodes the password with its own copy of
 * DecryptPassword.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Data.SqlClient;
using System.Data;
using System.Text;

namespace DbCommon
{
	/// <summary>
	/// Dialog for entering, testing and saving the database connection settings.
	/// </summary>
	public class ConnectionStringGenerater : System.Windows.Forms.Form
	{
        private System.Windows.Forms.Button btnTest;
        private System.Windows.Forms.TextBox txtServerName;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.TextBox txtDBName;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.TextBox txtUserName;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.TextBox txtPWD;
        private System.Windows.Forms.Button btnOK;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.GroupBox groupBox1;
        /// <summary>
        /// When checked, the password box is cleared and disabled, and the test button leaves
        /// Password out of the connection string.
        /// </summary>
        private System.Windows.Forms.CheckBox chkBlankPWD;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public ConnectionStringGenerater()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// Designer-held components are released only on an explicit Dispose, while the base
			// Form cleanup runs in both cases.
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ConnectionStringGenerater));
            this.btnTest = new System.Windows.Forms.Button();
            this.txtServerName = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.txtDBName = new System.Windows.Forms.TextBox();
            this.label3 = new System.Windows.Forms.Label();
            this.txtUserName = new System.Windows.Forms.TextBox();
            this.label4 = new System.Windows.Forms.Label();
            this.txtPWD = new System.Windows.Forms.TextBox();
            this.btnOK = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.chkBlankPWD = new System.Windows.Forms.CheckBox();
            this.groupBox1.SuspendLayout();
            this.SuspendLayout();
            // 
            // btnTest
            // 
            this.btnTest.Location = new System.Drawing.Point(154, 243);
            this.btnTest.Name = "btnTest";
            this.btnTest.Size = new System.Drawing.Size(65, 23);
            this.btnTest.TabIndex = 7;
            this.btnTest.Text = "测试";
            this.btnTest.UseVisualStyleBackColor = true;
            this.btnTest.Click += new System.EventHandler(this.btnTest_Click);
            // 
            // txtServerName
            // 
            this.txtServerName.Location = new System.Drawing.Point(6, 26);
            this.txtServerName.Name = "txtServerName";
            this.txtServerName.Size = new System.Drawing.Size(225, 21);
            this.txtServerName.TabIndex = 1;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(6, 11);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(83, 12);
            this.label1.TabIndex = 2;
            this.label1.Text = "数据库服务器:";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(6, 199);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(71, 12);
            this.label2.TabIndex = 4;
            this.label2.Text = "数据库名称:";
            // 
            // txtDBName
            // 
            this.txtDBName.Location = new System.Drawing.Point(6, 214);
            this.txtDBName.Name = "txtDBName";
            this.txtDBName.Size = new System.Drawing.Size(225, 21);
            this.txtDBName.TabIndex = 4;
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(6, 20);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(59, 12);
            this.label3.TabIndex = 6;
            this.label3.Text = "用户名称:";
            // 
            // txtUserName
            // 
            this.txtUserName.Location = new System.Drawing.Point(6, 35);
            this.txtUserName.Name = "txtUserName";
            this.txtUserName.Size = new System.Drawing.Size(213, 21);
            this.txtUserName.TabIndex = 2;
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(6, 61);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(35, 12);
            this.label4.TabIndex = 8;
            this.label4.Text = "密码:";
            // 
            // txtPWD
            // 
            this.txtPWD.Location = new System.Drawing.Point(6, 76);
            this.txtPWD.Name = "txtPWD";
            this.txtPWD.PasswordChar = '*';
            this.txtPWD.Size = new System.Drawing.Size(213, 21);
            this.txtPWD.TabIndex = 3;
            // 
            // btnOK
            // 
            this.btnOK.Location = new System.Drawing.Point(12, 243);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size(65, 23);
            this.btnOK.TabIndex = 5;
            this.btnOK.Text = "确定";
            this.btnOK.UseVisualStyleBackColor = true;
            this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(83, 243);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(65, 23);
            this.btnCancel.TabIndex = 6;
            this.btnCancel.Text = "取消";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.chkBlankPWD);
            this.groupBox1.Controls.Add(this.txtPWD);
            this.groupBox1.Controls.Add(this.txtUserName);
            this.groupBox1.Controls.Add(this.label4);
            this.groupBox1.Controls.Add(this.label3);
            this.groupBox1.Location = new System.Drawing.Point(6, 56);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(225, 130);
            this.groupBox1.TabIndex = 2;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "数据库帐号";
            // 
            // chkBlankPWD
            // 
            this.chkBlankPWD.AutoSize = true;
            this.chkBlankPWD.Location = new System.Drawing.Point(8, 103);
            this.chkBlankPWD.Name = "chkBlankPWD";
            this.chkBlankPWD.Size = new System.Drawing.Size(84, 16);
            this.chkBlankPWD.TabIndex = 4;
            this.chkBlankPWD.Text = "使用空密码";
            this.chkBlankPWD.UseVisualStyleBackColor = true;
            this.chkBlankPWD.CheckedChanged += new System.EventHandler(this.chkBlankPWD_CheckedChanged);
            // 
            // ConnectionStringGenerater
            // 
            this.AcceptButton = this.btnOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(237, 277);
            this.Controls.Add(this.txtDBName);
            this.Controls.Add(this.txtServerName);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnOK);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.btnTest);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ConnectionStringGenerater";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "连接到数据库";
            this.Load += new System.EventHandler(this.ConnectionStringGenerater_Load);
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

		}
		#endregion

        /// <summary>
        /// Checks the fields in a fixed order (server, user name, password, then database name) and
        /// shows a message for the first empty one. A real connection is tried only when all checks
        /// pass. Nothing is saved here, and the result is reported only by a message box.
        /// </summary>
        private void btnTest_Click(object sender, System.EventArgs e)
        {
            string ConnectionString = "";
            SqlConnection ncon = new SqlConnection();
            if (txtServerName.Text == "")
            {
                MessageBox.Show("请输入数据库服务器名称或IP地址!", "操作提示", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
            else if (txtUserName.Text == "")
            {
                MessageBox.Show("请输入用户名称!", "操作提示", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
            else
            {
                // An empty password is accepted only with the blank-password box checked, and the
                // early return skips the database-name check.
                if (chkBlankPWD.Checked == false)
                {
                    if (txtPWD.Text == "")
                    {
                        MessageBox.Show("请输入用户密码!", "操作提示", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                        return;
                    }
                }
                if (txtDBName.Text == "")
                {
                    MessageBox.Show("请输入数据库名称!", "操作提示", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                }
                else
                {
                    // With server srv, database db1 and user sa this yields "Persist Security
                    // Info=False;Data Source=srv; Initial Catalog=db1; User ID=sa", and ";
                    // Password=..." is appended only when a password is required.
                    ConnectionString = "Persist Security Info=False;Data Source=" + txtServerName.Text +
                                        "; Initial Catalog=" + txtDBName.Text + "; User ID=" + txtUserName.Text;
                    if (chkBlankPWD.Checked == false)
                    {
                        ConnectionString = ConnectionString + "; Password=" + txtPWD.Text;
                    }
                    // SqlConnection lets ConnectionString change only while closed, so the
                    // connection is closed before the new string is set.
                    ncon.Close();
                    ncon.ConnectionString = ConnectionString;
                    // Any exception from Open, whether from a bad string or an unreachable server,
                    // ends in the same failure message with no details.
                    try
                    {
                        ncon.Open();
                    }
                    catch
                    {
                        MessageBox.Show("连接失败!", "操作提示", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                        return;
                    }
                    MessageBox.Show("连接成功!", "操作提示", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                }
            }
        }

        /// <summary>
        /// Clearing the text as well as disabling the box means OK saves an empty PWD, which the
        /// load handler and clsDbCommon both read as "no password".
        /// </summary>
        private void chkBlankPWD_CheckedChanged(object sender, EventArgs e)
        {
            if (chkBlankPWD.Checked == true)
            {
                txtPWD.Text = "";
                txtPWD.Enabled = false;
            }
            else
            {
                txtPWD.Enabled = true;
            }
        }

        /// <summary>
        /// btnCancel also carries DialogResult.Cancel and is the form's CancelButton, so Escape and
        /// this click both close the form without writing the config file.
        /// </summary>
        private void btnCancel_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Saves the four fields without checking them. They go into a DataSet named
        /// ConnectionString, in namespace DbCommon, holding one table of the same name with one row
        /// of ServerName, DBName, UserName and PWD string columns. WriteXml gets a relative path,
        /// so the file lands in the process's current directory, which is where the load handler
        /// and clsDbCommon look for it.
        /// </summary>
        private void btnOK_Click(object sender, EventArgs e)
        {
            DataSet ds = new DataSet("ConnectionString");
            ds.Namespace = "DbCommon";
            DataTable dtConnectionString = new DataTable("ConnectionString");
            DataColumn dcol = new DataColumn("ServerName", System.Type.GetType("System.String"));
            dtConnectionString.Columns.Add(dcol);
            dcol = new DataColumn("DBName", System.Type.GetType("System.String"));
            dtConnectionString.Columns.Add(dcol);
            dcol = new DataColumn("UserName", System.Type.GetType("System.String"));
            dtConnectionString.Columns.Add(dcol);
            dcol = new DataColumn("PWD", System.Type.GetType("System.String"));
            dtConnectionString.Columns.Add(dcol);
            ds.Tables.Add(dtConnectionString);
            DataRow drow = dtConnectionString.NewRow();
            drow["ServerName"] = txtServerName.Text;
            drow["DBName"] = txtDBName.Text;
            drow["UserName"] = txtUserName.Text;
            drow["PWD"] = EncryptPassword(txtPWD.Text);
            dtConnectionString.Rows.Add(drow);
            ds.AcceptChanges();
            ds.WriteXml("DbConnection.config");
            ds.Dispose();
            this.Close();
        }

        /// <summary>
        /// XORs each ASCII byte of the password with a key byte, walking the key table in order and
        /// wrapping the key index after 24, so the 26th byte is paired with bKey[0] again. An XOR
        /// result of 39 is stored as 128 instead. An empty password gives an empty string, which
        /// the blank-password round trip relies on.
        /// </summary>
        private static string EncryptPassword(string pwd)
        {
            string pwdEncrypted;
            byte[] bKey = new byte[26];
            int bytesCount, Iterator, newStep;
            ASCIIEncoding strConvertor = new ASCIIEncoding();
            bytesCount = strConvertor.GetByteCount(pwd);
            byte[] bText = new byte[bytesCount];
            byte[] bEncrypted = new byte[bytesCount];
            strConvertor.GetBytes(pwd, 0, bytesCount, bText, 0);
            pwdEncrypted = "";
            bKey[0] = 22;
            bKey[1] = 17;
            bKey[2] = 23;
            bKey[3] = 9;
            bKey[4] = 10;
            bKey[5] = 3;
            bKey[6] = 16;
            bKey[7] = 2;
            bKey[8] = 11;
            bKey[9] = 25;
            bKey[10] = 1;
            bKey[11] = 24;
            bKey[12] = 26;
            bKey[13] = 8;
            bKey[14] = 4;
            bKey[15] = 5;
            bKey[16] = 15;
            bKey[17] = 7;
            bKey[18] = 14;
            bKey[19] = 21;
            bKey[20] = 6;
            bKey[21] = 20;
            bKey[22] = 12;
            bKey[23] = 18;
            bKey[24] = 13;
            bKey[25] = 19;
            newStep = 0;
            for (Iterator = 0; Iterator < bText.Length; Iterator++)
            {
                if (newStep == 25)
                    newStep = 0;
                int cle = bText[Iterator] ^ bKey[newStep];
                cle = System.Math.Abs(cle);
                if (cle == 39)
                    cle = 128;
                bEncrypted[Iterator] = System.Convert.ToByte(cle);
                newStep++;
            }
            // The result bytes become a string through the same ASCII encoding, and btnOK_Click
            // stores that string as PWD.
            pwdEncrypted = strConvertor.GetString(bEncrypted);
            return pwdEncrypted;
        }

        /// <summary>
        /// Uses the same key walk as EncryptPassword, wrapping after index 24, and XORs each byte
        /// with its key byte. XOR with the same value undoes itself, so this reverses the XOR step
        /// at each position. clsDbCommon has a copy of this method, so any change to the key table
        /// or the wrap rule must be made in all three places.
        /// </summary>
        private static string DecryptPassword(string pwdEncrypted)
        {
            byte[] bKey = new byte[26];
            int bytesCount, Iterator;
            string pwd;
            ASCIIEncoding strConvertor = new ASCIIEncoding();
            bytesCount = strConvertor.GetByteCount(pwdEncrypted);
            byte[] bEncrypted = new byte[bytesCount];
            byte[] bText = new byte[bytesCount];
            strConvertor.GetBytes(pwdEncrypted, 0, bytesCount, bEncrypted, 0);

            bKey[0] = 22;
            bKey[1] = 17;
            bKey[2] = 23;
            bKey[3] = 9;
            bKey[4] = 10;
            bKey[5] = 3;
            bKey[6] = 16;
            bKey[7] = 2;
            bKey[8] = 11;
            bKey[9] = 25;
            bKey[10] = 1;
            bKey[11] = 24;
            bKey[12] = 26;
            bKey[13] = 8;
            bKey[14] = 4;
            bKey[15] = 5;
            bKey[16] = 15;
            bKey[17] = 7;
            bKey[18] = 14;
            bKey[19] = 21;
            bKey[20] = 6;
            bKey[21] = 20;
            bKey[22] = 12;
            bKey[23] = 18;
            bKey[24] = 13;
            bKey[25] = 19;

            int newStep = 0;
            int tmp = 0;
            for (Iterator = 0; Iterator < bEncrypted.Length; Iterator++)
            {
                if (newStep == 25)
                    newStep = 0;
                tmp = bEncrypted[Iterator];
                bText[Iterator] = System.Convert.ToByte(System.Math.Abs(bKey[newStep] ^ tmp));
                newStep++;
            }
            pwd = strConvertor.GetString(bText);
            return pwd;
        }

        /// <summary>
        /// A missing or unreadable file shows a message and leaves the fields empty, and a file
        /// with no rows leaves them empty with no message.
        /// </summary>
        private void ConnectionStringGenerater_Load(object sender, EventArgs e)
        {
            DataSet ds = new DataSet();

            try
            {
                ds.ReadXml("DbConnection.config");
            }
            catch
            {
                MessageBox.Show("加载更新设置失败!", "操作提示", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return;
            }
            if (ds == null)
                return;
            if (ds.Tables[0].Rows.Count == 0)
                return;
            // Only the first row is read, and the column names match the ones btnOK_Click writes.
            txtServerName.Text = ds.Tables[0].Rows[0]["ServerName"].ToString();
            txtDBName.Text = ds.Tables[0].Rows[0]["DBName"].ToString();
            txtUserName.Text = ds.Tables[0].Rows[0]["UserName"].ToString();
            txtPWD.Text = DecryptPassword(ds.Tables[0].Rows[0]["PWD"].ToString());
            // An empty stored password checks the blank-password box, and its handler then
            // disables the password field, which restores the state the settings were saved from.
            if (txtPWD.Text == "")
                chkBlankPWD.Checked = true;
        }
	}
}
