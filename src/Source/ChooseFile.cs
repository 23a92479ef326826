/*
 * Filters a dictionary of full file paths by file name against space-separated regular expressions
 * and lists the matches in a modal dialog. Each keystroke in the search or limit box rebuilds the
 * list. The search text and display limit are kept in the current user's registry on every close.
 * When the dialog returns OK, the caller calls OpenSelectedFiles to open the selected rows through
 * the DTE object. The three small control subclasses at the end change which keys reach the
 * dialog's KeyDown handlers.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;

using System.Collections.Specialized;

using System.Windows.Forms;

using EnvDTE;
using EnvDTE80;

using Microsoft.Win32;

namespace SolutionOpen
{
    public class ChooseFile : System.Windows.Forms.Form
	{
		private System.ComponentModel.IContainer components;

        /// <summary>
        /// Both arguments are kept as references and pathNames is only read here, so refreshing the
        /// dictionary elsewhere affects the next rebuild.
        /// </summary>
        public ChooseFile( ref EnvDTE80.DTE2 applicationObject, ref System.Collections.Specialized.StringDictionary pathNames )
		{
            this.applicationObject = applicationObject;
            // pathNames must be set before LoadFromRegistry, because assigning the saved text
            // fires TextChanged, which calls RebuildListViewItems and enumerates pathNames.
            this.pathNames = pathNames;

			InitializeComponent();

            LoadFromRegistry();
            
            // Needed when the registry holds no saved values, since then no TextChanged event has
            // built the list yet.
            RebuildListViewItems();
        }

		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

        /// <summary>
        /// Saves the search even on cancel, so the next dialog starts with the same filter.
        /// </summary>
        private void Abort()
        {
            SaveToRegistry();

            this.DialogResult = DialogResult.Abort;

            this.Close();
        }

        private void Accept()
        {
            SaveToRegistry();

            // OK is the only result for which the caller opens the selection.
            this.DialogResult = DialogResult.OK;

            this.Close();
        }

        /// <summary>
        /// A missing key or non-string values leave the designer defaults in place.
        /// </summary>
        private void LoadFromRegistry()
        {
            RegistryKey key = Registry.CurrentUser.OpenSubKey( registryKeyName );
            if ( key != null )
            {
                object value = key.GetValue( lastSearchRegistryValueName );

                if ( value != null )
                {
                    string lastSearch = value as string;

                    if ( lastSearch != null )
                    {
                        searchTokens.Text = lastSearch;
                    }
                }

                value = key.GetValue( displayLimitRegistryValueName );

                if (value != null)
                {
                    string limit = value as string;

                    if ( limit != null )
                    {
                        displayLimit.Text = limit;
                    }
                }
            }
        }

        private void SaveToRegistry()
        {
            RegistryKey key = Registry.CurrentUser.CreateSubKey( registryKeyName );

            if ( key != null )
            {
                key.SetValue( lastSearchRegistryValueName, searchTokens.Text );

                key.SetValue( displayLimitRegistryValueName, displayLimit.Text );
            }
        }

		/// <summary>
		/// Down and Escape arrive here only because MyTextBox reports them as input keys.
		/// </summary>
		private void searchTokens_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
        {
			if ( e.KeyData.Equals( Keys.Down ) )
			{
				e.Handled = true;

				this.matchingFiles.Focus();
			}
            else if ( e.KeyData.Equals( Keys.Return ) )
            {
                e.Handled = true;

                Accept();
            }
            else if ( e.KeyData.Equals( Keys.Escape ) )
			{
				e.Handled = true;

				Abort();
			}
		}

		private void searchTokens_TextChanged(object sender, System.EventArgs e)
		{
			this.RebuildListViewItems();
		}

        private void displayLimit_TextChanged(object sender, System.EventArgs e)
        {
            this.RebuildListViewItems();
        }

		/// <summary>
		/// Pieces split on single spaces, so repeated spaces give empty pieces, which are skipped.
		/// Invalid patterns such as "[" are dropped silently. A file is listed only if every
		/// pattern matches its lower-cased name: "con cs" matches "Connect.cs".
		/// </summary>
		private void RebuildListViewItems()
		{
			string tokens = this.searchTokens.Text.ToLower();

			string[] ss = tokens.Split( new char[] { ' ' } );

			List<Regex> regexen = new List<Regex>();

			foreach ( string s in ss )
			{
				if ( s != "" )
				{
					try
					{
						regexen.Add( new Regex( s ) );
					}
					catch ( ArgumentException )
					{
					}
				}
			}

			List<ListViewItem> items = new List<ListViewItem>();

            foreach ( string fullPath in pathNames.Values )
			{
                // Entries with no backslash, or with one only at index 0, have no separable file
                // name and are skipped.
                int idx = fullPath.LastIndexOf( '\\' );

                if ( idx > 0 )
                {
                    string fname = fullPath.Substring( idx + 1 );
                    string lowerName = fname.ToLower();

                    string path = fullPath.Substring( 0, idx );

					bool matchesAll = true;

					foreach ( Regex re in regexen )
					{
                        if ( !re.IsMatch( lowerName ) )
						{
							matchesAll = false;

							break;
						}
					}

					if ( matchesAll )
					{
                        items.Add( new ListViewItem( new string[] { fname, path } ) );
					}
				}
			}

            // EndUpdate sits in finally so the list repaints even if filling it throws.
            matchingFiles.BeginUpdate();

            try
            {
                matchingFiles.Items.Clear();

				matchingFiles.SelectedItems.Clear();

                // Shows the total number of matches even when the limit below hides all of them.
                numberOfMatchingFiles.Text = items.Count.ToString();

                // Stays -1, meaning no limit, when the text is empty or cannot be parsed.
                int limit = -1;

                try
                {
                    limit = Convert.ToInt32( displayLimit.Text, 10 );
                }
                catch
                {
                }

                // All-or-nothing: with limit 100, 99 matches are shown but 100 leave the list
                // empty; a limit of 0 always shows nothing.
                if ( limit < 0 || items.Count < limit )
                {
                    matchingFiles.Items.AddRange( items.ToArray() );
                }

                // Selecting the top row lets Return in the search box accept the first match
                // without touching the list.
                if ( matchingFiles.Items.Count > 0 )
                {
                    matchingFiles.Items[0].Selected = true;

                    matchingFiles.FocusedItem = matchingFiles.Items[0];
                }
            }
            finally
            {
                matchingFiles.EndUpdate();
            }
		}

        private void matchingFiles_DoubleClick( object sender, System.EventArgs e )
        {
            Accept();
        }

        private void matchingFiles_KeyDown( object sender, KeyEventArgs e )
        {
            if ( e.KeyData.Equals( Keys.Return ) )
            {
                e.Handled = true;

                Accept();
            }
            else if ( e.KeyData.Equals( Keys.Escape ) )
            {
                e.Handled = true;

                Abort();
            }
        }

        private void openButton_Click( object sender, System.EventArgs e )
        {
            Accept();
        }

        private void cancelButton_Click( object sender, System.EventArgs e )
        {
            Abort();
        }

        /// <summary>
        /// Call after the dialog closes with OK; it reads the list's current selection.
        /// </summary>
        public void OpenSelectedFiles()
        {
            foreach ( ListViewItem item in matchingFiles.SelectedItems )
            {
                string fullPath = "";

                // Each later subitem is prefixed, so name "a.cs" and path "C:\src" join to
                // "C:\src\a.cs".
                foreach ( ListViewItem.ListViewSubItem lvsi in item.SubItems )
                {
                    if ( fullPath.Length == 0 )
                    {
                        fullPath = lvsi.Text;
                    }
                    else
                    {
                        fullPath = lvsi.Text + "\\" + fullPath;
                    }
                }

                applicationObject.ItemOperations.OpenFile( fullPath, EnvDTE.Constants.vsViewKindPrimary );
            }
        }

        /// <summary>
        /// Subkey under HKEY_CURRENT_USER; both values are stored as strings.
        /// </summary>
        private static readonly string registryKeyName = @"Software\CalveLin\SolutionOpen";
        private static readonly string lastSearchRegistryValueName = @"LastSearch";
        private static readonly string displayLimitRegistryValueName = @"DisplayLimit";

        private System.Windows.Forms.Label searchTokensLabel;
        private MyTextBox searchTokens;
        private System.Windows.Forms.Button openButton;
        private System.Windows.Forms.Button cancelButton;
        private System.Windows.Forms.Label matchingFilesLabel;
        private System.Windows.Forms.Label displayLimitLabel;
        private System.Windows.Forms.TextBox numberOfMatchingFiles;
        private MyNumericTextBox displayLimit;
        private MyListView matchingFiles;
        private System.Windows.Forms.ColumnHeader FileName;
        private System.Windows.Forms.ColumnHeader Path;

        /// <summary>
        /// Used only to open the chosen files.
        /// </summary>
        private EnvDTE80.DTE2 applicationObject;

        // maps the full path filename to the actual path name

        private System.Collections.Specialized.StringDictionary pathNames;

		/// <summary>
		/// Wires every event handler used above. Ascending sorting orders rows by file name
		/// whatever order they are added in. MaxLength 6 caps the display limit at six digits.
		/// </summary>
		private void InitializeComponent()
		{
            this.searchTokensLabel = new System.Windows.Forms.Label();
            this.openButton = new System.Windows.Forms.Button();
            this.matchingFilesLabel = new System.Windows.Forms.Label();
            this.cancelButton = new System.Windows.Forms.Button();
            this.numberOfMatchingFiles = new System.Windows.Forms.TextBox();
            this.displayLimitLabel = new System.Windows.Forms.Label();
            this.displayLimit = new SolutionOpen.MyNumericTextBox();
            this.matchingFiles = new SolutionOpen.MyListView();
            this.FileName = new System.Windows.Forms.ColumnHeader();
            this.Path = new System.Windows.Forms.ColumnHeader();
            this.searchTokens = new SolutionOpen.MyTextBox();
            this.SuspendLayout();
            // 
            // searchTokensLabel
            // 
            this.searchTokensLabel.AutoSize = true;
            this.searchTokensLabel.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.searchTokensLabel.Location = new System.Drawing.Point(12, 9);
            this.searchTokensLabel.Name = "searchTokensLabel";
            this.searchTokensLabel.Size = new System.Drawing.Size(134, 13);
            this.searchTokensLabel.TabIndex = 5;
            this.searchTokensLabel.Text = "File name to match (regex):";
            // 
            // openButton
            // 
            this.openButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.openButton.Location = new System.Drawing.Point(658, 25);
            this.openButton.Name = "openButton";
            this.openButton.Size = new System.Drawing.Size(69, 22);
            this.openButton.TabIndex = 2;
            this.openButton.Text = "Open";
            this.openButton.Click += new System.EventHandler(this.openButton_Click);
            // 
            // matchingFilesLabel
            // 
            this.matchingFilesLabel.AutoSize = true;
            this.matchingFilesLabel.Location = new System.Drawing.Point(12, 60);
            this.matchingFilesLabel.Name = "matchingFilesLabel";
            this.matchingFilesLabel.Size = new System.Drawing.Size(75, 13);
            this.matchingFilesLabel.TabIndex = 6;
            this.matchingFilesLabel.Text = "Matching files:";
            // 
            // cancelButton
            // 
            this.cancelButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.cancelButton.Location = new System.Drawing.Point(658, 53);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new System.Drawing.Size(69, 22);
            this.cancelButton.TabIndex = 3;
            this.cancelButton.Text = "Cancel";
            this.cancelButton.Click += new System.EventHandler(this.cancelButton_Click);
            // 
            // numberOfMatchingFiles
            // 
            this.numberOfMatchingFiles.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.numberOfMatchingFiles.Font = new System.Drawing.Font("Courier New", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.numberOfMatchingFiles.Location = new System.Drawing.Point(93, 55);
            this.numberOfMatchingFiles.Name = "numberOfMatchingFiles";
            this.numberOfMatchingFiles.ReadOnly = true;
            this.numberOfMatchingFiles.Size = new System.Drawing.Size(61, 22);
            this.numberOfMatchingFiles.TabIndex = 7;
            this.numberOfMatchingFiles.TabStop = false;
            // 
            // displayLimitLabel
            // 
            this.displayLimitLabel.AutoSize = true;
            this.displayLimitLabel.Location = new System.Drawing.Point(193, 60);
            this.displayLimitLabel.Name = "displayLimitLabel";
            this.displayLimitLabel.Size = new System.Drawing.Size(64, 13);
            this.displayLimitLabel.TabIndex = 8;
            this.displayLimitLabel.Text = "Display limit:";
            // 
            // displayLimit
            // 
            this.displayLimit.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.displayLimit.Font = new System.Drawing.Font("Courier New", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.displayLimit.Location = new System.Drawing.Point(265, 55);
            this.displayLimit.MaxLength = 6;
            this.displayLimit.Name = "displayLimit";
            this.displayLimit.Size = new System.Drawing.Size(61, 22);
            this.displayLimit.TabIndex = 4;
            this.displayLimit.TextChanged += new System.EventHandler(this.displayLimit_TextChanged);
            // 
            // matchingFiles
            // 
            this.matchingFiles.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.matchingFiles.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.FileName,
            this.Path});
            this.matchingFiles.FullRowSelect = true;
            this.matchingFiles.GridLines = true;
            this.matchingFiles.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
            this.matchingFiles.HideSelection = false;
            this.matchingFiles.Location = new System.Drawing.Point(12, 82);
            this.matchingFiles.Name = "matchingFiles";
            this.matchingFiles.Size = new System.Drawing.Size(715, 273);
            this.matchingFiles.Sorting = System.Windows.Forms.SortOrder.Ascending;
            this.matchingFiles.TabIndex = 1;
            this.matchingFiles.UseCompatibleStateImageBehavior = false;
            this.matchingFiles.View = System.Windows.Forms.View.Details;
            this.matchingFiles.DoubleClick += new System.EventHandler(this.matchingFiles_DoubleClick);
            this.matchingFiles.KeyDown += new System.Windows.Forms.KeyEventHandler(this.matchingFiles_KeyDown);
            // 
            // FileName
            // 
            this.FileName.Text = "File Name";
            this.FileName.Width = 275;
            // 
            // Path
            // 
            this.Path.Text = "Path";
            this.Path.Width = 408;
            // 
            // searchTokens
            // 
            this.searchTokens.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.searchTokens.Font = new System.Drawing.Font("Courier New", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.searchTokens.Location = new System.Drawing.Point(12, 25);
            this.searchTokens.Name = "searchTokens";
            this.searchTokens.Size = new System.Drawing.Size(631, 22);
            this.searchTokens.TabIndex = 0;
            this.searchTokens.TextChanged += new System.EventHandler(this.searchTokens_TextChanged);
            this.searchTokens.KeyDown += new System.Windows.Forms.KeyEventHandler(this.searchTokens_KeyDown);
            // 
            // ChooseFile
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(740, 367);
            this.Controls.Add(this.displayLimit);
            this.Controls.Add(this.displayLimitLabel);
            this.Controls.Add(this.numberOfMatchingFiles);
            this.Controls.Add(this.cancelButton);
            this.Controls.Add(this.matchingFiles);
            this.Controls.Add(this.matchingFilesLabel);
            this.Controls.Add(this.openButton);
            this.Controls.Add(this.searchTokensLabel);
            this.Controls.Add(this.searchTokens);
            this.Name = "ChooseFile";
            this.Text = "SolutionOpen";
            this.ResumeLayout(false);
            this.PerformLayout();

		}
	}

    /// <summary>
    /// Without this override, Down and Escape would not raise KeyDown on the search box.
    /// </summary>
    public class MyTextBox : System.Windows.Forms.TextBox
    {
        protected override bool IsInputKey(Keys keyData)
        {
            if ( keyData.Equals( Keys.Down ) || keyData.Equals( Keys.Escape ) )
            {
                return true;
            }

            return base.IsInputKey(keyData);
        }
    }

    /// <summary>
    /// Drops typed characters other than digits and Backspace. The base call comes first, so
    /// KeyPress subscribers still see every key.
    /// </summary>
    public class MyNumericTextBox : System.Windows.Forms.TextBox
    {
        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            base.OnKeyPress( e );

            if (!Char.IsDigit(e.KeyChar) && e.KeyChar != (char) Keys.Back )
            {
                e.Handled = true;
            }
        }
    }

    /// <summary>
    /// Reports Escape as an input key so matchingFiles_KeyDown can abort the dialog.
    /// </summary>
    public class MyListView : System.Windows.Forms.ListView
    {
        protected override bool IsInputKey(Keys keyData)
        {
            if ( keyData.Equals( Keys.Escape  ) )
            {
                return true;
            }

            return base.IsInputKey(keyData);
        }
    }
}
