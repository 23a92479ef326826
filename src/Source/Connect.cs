using System;
using System.Collections.Specialized;
using Microsoft.Win32;
using System.Windows.Forms;
using Microsoft.VisualStudio.CommandBars;
using Extensibility;
using EnvDTE;
using EnvDTE80;

namespace SolutionOpen
{
	/// <summary>The object for implementing an Add-in.</summary>
	/// <seealso class='IDTExtensibility2' />
	public class Connect : IDTExtensibility2, IDTCommandTarget
	{
		/// <summary>Implements the constructor for the Add-in object.</summary>
		public Connect()
		{
		}

        /// <summary>Implements the OnConnection method of the IDTExtensibility2 interface. Receives notification that the Add-in is being loaded.</summary>
        /// <param term='application'>Root object of the host application.</param>
        /// <param term='connectMode'>Describes how the Add-in is being loaded.</param>
        /// <param term='addInInst'>Object representing this Add-in.</param>
        /// <seealso class='IDTExtensibility2' />
        public void OnConnection( object application, ext_ConnectMode connectMode, object addInInst, ref Array custom )
		{
            applicationObject = (DTE2) application;

            addInInstance = (AddIn) addInInst;

            // Commands are registered only during UI setup. AddNamedCommand2 throws when a command
            // already exists, and that is ignored so that setup can run again.
            if ( connectMode == ext_ConnectMode.ext_cm_UISetup )
            {
                object []contextGUIDS = new object[] { };

                Commands2 commands = (Commands2) applicationObject.Commands;

                try
                {
					commands.AddNamedCommand2( addInInstance, "SolutionOpen", "SolutionOpen", "Open files from anywhere within the solution", true, 59, ref contextGUIDS, (int) vsCommandStatus.vsCommandStatusSupported + (int) vsCommandStatus.vsCommandStatusEnabled, (int) vsCommandStyle.vsCommandStylePictAndText, vsCommandControlType.vsCommandControlTypeButton );
					commands.AddNamedCommand2( addInInstance, "HeaderFlip", "HeaderFlip", "Flips through all the files with the same base name", true, 59, ref contextGUIDS, (int) vsCommandStatus.vsCommandStatusSupported + (int) vsCommandStatus.vsCommandStatusEnabled, (int) vsCommandStyle.vsCommandStylePictAndText, vsCommandControlType.vsCommandControlTypeButton );
					commands.AddNamedCommand2( addInInstance, "RefreshFileList", "RefreshFileList", "Refreshes the list of files in the solution from the project files", true, 59, ref contextGUIDS, (int) vsCommandStatus.vsCommandStatusSupported + (int) vsCommandStatus.vsCommandStatusEnabled, (int) vsCommandStyle.vsCommandStylePictAndText, vsCommandControlType.vsCommandControlTypeButton );
				}
				catch ( System.Exception )
				{
                }
			}
		}

        /// <summary>Implements the OnDisconnection method of the IDTExtensibility2 interface. Receives notification that the Add-in is being unloaded.</summary>
        /// <param term='disconnectMode'>Describes how the Add-in is being unloaded.</param>
        /// <param term='custom'>Array of parameters that are host application specific.</param>
        /// <seealso class='IDTExtensibility2' />
        public void OnDisconnection( ext_DisconnectMode disconnectMode, ref Array custom )
		{
        }

        /// <summary>Implements the OnAddInsUpdate method of the IDTExtensibility2 interface. Receives notification when the collection of Add-ins has changed.</summary>
        /// <param term='custom'>Array of parameters that are host application specific.</param>
        /// <seealso class='IDTExtensibility2' />		
        public void OnAddInsUpdate( ref Array custom )
		{
        }

        /// <summary>Implements the OnStartupComplete method of the IDTExtensibility2 interface. Receives notification that the host application has completed loading.</summary>
        /// <param term='custom'>Array of parameters that are host application specific.</param>
        /// <seealso class='IDTExtensibility2' />
        public void OnStartupComplete( ref Array custom )
		{
        }

        /// <summary>Implements the OnBeginShutdown method of the IDTExtensibility2 interface. Receives notification that the host application is being unloaded.</summary>
        /// <param term='custom'>Array of parameters that are host application specific.</param>
        /// <seealso class='IDTExtensibility2' />
        public void OnBeginShutdown( ref Array custom )
		{
		}

        /// <summary>Implements the QueryStatus method of the IDTCommandTarget interface. This is called when the command's availability is updated</summary>
        /// <param term='commandName'>The name of the command to determine state for.</param>
        /// <param term='neededText'>Text that is needed for the command.</param>
        /// <param term='status'>The state of the command in the user interface.</param>
        /// <param term='commandText'>Text requested by the neededText parameter.</param>
        /// <seealso class='Exec' />
        public void QueryStatus(string commandName, vsCommandStatusTextWanted neededText, ref vsCommandStatus status, ref object commandText)
		{
            // State is reported only when no text is requested. The names are the add-in's full
            // command names, "SolutionOpen.Connect." followed by the short name used at
            // registration.
            if ( neededText == vsCommandStatusTextWanted.vsCommandStatusTextWantedNone )
            {
                if ( commandName == "SolutionOpen.Connect.SolutionOpen" ||
                     commandName == "SolutionOpen.Connect.HeaderFlip" ||
                     commandName == "SolutionOpen.Connect.RefreshFileList" )
                {
                    status = vsCommandStatus.vsCommandStatusEnabled | vsCommandStatus.vsCommandStatusSupported;
                }
            }
        }

        /// <summary>
        /// Returns the file name up to its first dot: "C:\src\Foo.Bar.cs" gives "Foo". Both slash
        /// kinds end the directory part. With no dot in the name, the whole input is returned,
        /// directory included. ".gitignore" gives "".
        /// </summary>
        private string BaseName( string fullName )
        {
            int nameStart = fullName.LastIndexOfAny( @"\/".ToCharArray() ) + 1;
            int firstDot = fullName.IndexOf( '.', nameStart );

            if ( firstDot > 0 )
            {
                return fullName.Substring( nameStart, firstDot - nameStart);
            }

            return fullName;
        }

        /// <summary>Implements the Exec method of the IDTCommandTarget interface. This is called when the command is invoked.</summary>
        /// <param term='commandName'>The name of the command to execute.</param>
        /// <param term='executeOption'>Describes how the command should be run.</param>
        /// <param term='varIn'>Parameters passed from the caller to the command handler.</param>
        /// <param term='varOut'>Parameters passed from the command handler to the caller.</param>
        /// <param term='handled'>Informs the caller if the command was handled or not.</param>
        /// <seealso class='Exec' />
        public void Exec(string commandName, vsCommandExecOption executeOption, ref object varIn, ref object varOut, ref bool handled)
		{
			// Stays false for unknown commands and for any option other than DoDefault, so the
			// host can route those elsewhere.
			handled = false;

            if ( executeOption == vsCommandExecOption.vsCommandExecOptionDoDefault )
			{
                bool refreshFileList = false;

                if ( commandName == "SolutionOpen.Connect.RefreshFileList" )
                {
                    handled = true;

                    refreshFileList = true;
                }

                // The file list is built lazily on the first command and reused afterwards. Files
                // added to the solution later appear only after RefreshFileList.
                if ( refreshFileList || filePaths.Count == 0 )
                {
                    filePaths.Clear();

                    Projects projects = applicationObject.Solution.Projects;

                    // The DTE Projects collection is indexed from 1, so the loop runs to Count
                    // inclusive.
                    for ( int i = 1; i <= projects.Count; i++ )
                    {
                        FindFiles( projects.Item( i ).ProjectItems, ref filePaths );
                    }

                    // Only RefreshFileList sets handled this early, so that command ends after
                    // rebuilding. The other commands fall through to their own work.
                    if ( handled )
                    {
                        return;
                    }
                }

                if ( commandName == "SolutionOpen.Connect.SolutionOpen" )
				{
                    // The dialog gets the same dictionary, not a copy, and lists its values.
                    ChooseFile choice = new ChooseFile( ref applicationObject, ref filePaths );

					if ( choice.ShowDialog() == DialogResult.OK )
					{
                        // This runs before Dispose below, while the selection is still readable.
                        choice.OpenSelectedFiles();
					}

					choice.Dispose();

                    handled = true;
				}
                else if ( commandName == "SolutionOpen.Connect.HeaderFlip" && applicationObject.ActiveDocument != null )
                {
                    // Cycles through every solution file sharing the active document's base name,
                    // ignoring case. With Foo.h and Foo.cpp, each flip opens the other.
                    string selected = applicationObject.ActiveDocument.FullName;
                    string baseName = BaseName( selected );

                    StringCollection sameBaseName = new StringCollection();

                    foreach ( string path in filePaths.Values )
                    {
                        string pathBaseName = BaseName( path );

                        if ( String.Compare( baseName, pathBaseName, true ) == 0 )
                        {
                            sameBaseName.Add( path );
                        }
                    }

                    // With only the active file matching, there is nothing to flip to.
                    if ( sameBaseName.Count > 1 )
                    {
                        int selectedIndex = -1;

                        for ( int i = 0; selectedIndex < 0 && (i < sameBaseName.Count); i++ )
                        {
                            if ( String.Compare( selected, sameBaseName[ i ], true ) == 0 )
                            {
                                selectedIndex = i;
                            }
                        }

                        // If the active document is not in the solution list, nothing is opened.
                        if ( selectedIndex >= 0 )
                        {
                            int nextIndex = selectedIndex + 1;

                            // After the last match it wraps to the first, so repeated flips cycle.
                            if ( nextIndex >= sameBaseName.Count )
                            {
                                nextIndex = 0;
                            }

                            applicationObject.ItemOperations.OpenFile( sameBaseName[ nextIndex ], EnvDTE.Constants.vsViewKindAny );
                        }
                    }

                    handled = true;
                }
            }
		}

        /// <summary>
        /// Walks the items recursively and adds every physical file path. Folder children and
        /// nested subprojects are visited after each item's own files.
        /// </summary>
        private void FindFiles( ProjectItems projectItems, ref StringDictionary filePaths )
        {
            foreach ( ProjectItem projectItem in projectItems )
            {
                for ( short i = 0; i < projectItem.FileCount; i++ )
                {
                    if ( projectItem.Kind == EnvDTE.Constants.vsProjectItemKindPhysicalFile )
                    {
                        string path = projectItem.get_FileNames( i );

                        if ( path != null )
                        {
                            // StringDictionary keys ignore case, so a file reached twice, possibly
                            // in different casing, is stored once.
                            filePaths[ path ] = path;
                        }
                    }
                }

                // search for project items in sub-folders recursively
                if ( projectItem.ProjectItems != null )
                {
                    FindFiles( projectItem.ProjectItems, ref filePaths );
                }

                // also search files in virtual subprojects
                if ( projectItem.SubProject != null )
                {
                    FindFiles( projectItem.SubProject.ProjectItems, ref filePaths );
                }
            }
        }

        private DTE2 applicationObject;
        private AddIn addInInstance;

        /// <summary>
        /// Keys and values are full file paths. The list is filled by FindFiles and shared with
        /// ChooseFile.
        /// </summary>
        private StringDictionary filePaths = new StringDictionary();
    }
}
