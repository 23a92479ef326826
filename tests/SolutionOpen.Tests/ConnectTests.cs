/*
 * Drives the add-in end to end through Host. Each test builds a private temporary folder tree and
 * has Host load the add-in with chosen folders as projects. It then runs commands by name and
 * checks either the lines printed to the captured console or the contents of the ChooseFile
 * dialog. Dialog checks use a Windows Forms timer that polls for the form while the SolutionOpen
 * command is running. Console.Out is swapped per test and settings are deleted from the registry,
 * so tests run one at a time.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using EnvDTE;
using Microsoft.Win32;
using VisualStudio;
using Xunit;

// Windows Forms under Mono wants one test at a time.
[assembly: CollectionBehavior( DisableTestParallelization = true )]

namespace SolutionOpen.Tests
{
    public class ConnectTests : IDisposable
    {
        /// <summary>
        /// A random name gives each test instance its own tree, which Dispose deletes with
        /// everything in it.
        /// </summary>
        private readonly string root = Path.Combine( Path.GetTempPath(), Path.GetRandomFileName() );
        private readonly StringWriter output = new StringWriter();
        /// <summary>
        /// Saved so Dispose can restore the real console after Console.SetOut replaces it.
        /// </summary>
        private readonly TextWriter console = Console.Out;
        private Host host;
        private IDTCommandTarget addIn;

        public ConnectTests()
        {
            // Clears saved settings so state from earlier runs can't leak into a test; false means
            // no error when the key does not exist.
            Registry.CurrentUser.DeleteSubKeyTree( @"Software\CalveLin\SolutionOpen", false );
            Directory.CreateDirectory( root );
            Console.SetOut( output );
        }

        public void Dispose()
        {
            Console.SetOut( console );
            Directory.Delete( root, true );
        }

        // Makes a file under the temporary folder; returns its path as the add-in sees it.
        private string MakeFile( string relativePath )
        {
            string path = Path.Combine( root, relativePath );
            Directory.CreateDirectory( Path.GetDirectoryName( path ) );
            File.WriteAllText( path, "" );
            // Host hands file names to the add-in with backslashes, so the returned path matches
            // the text Host prints when the add-in opens that file.
            return path.Replace( '/', '\\' );
        }

        // Loads the add-in into the stand-in, with a project for each folder under the temporary folder.
        private void Load( params string[] projects )
        {
            // Host resolves each folder with Path.GetFullPath and serves them as projects numbered
            // from 1.
            host = new Host( projects.Select( p => Path.Combine( root, p ) ).ToArray() );
            addIn = host.Load();
            // Drops the "Added command" lines printed during loading, so Printed returns only what
            // the test itself caused.
            output.GetStringBuilder().Clear();
        }

        private bool Run( string command )
        {
            return host.Run( addIn, "SolutionOpen.Connect." + command );
        }

        private string[] Printed()
        {
            // Empty entries are removed, so the trailing newline does not yield an empty last
            // element.
            return output.ToString().Split( new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries );
        }

        // Runs SolutionOpen, and hands its dialog to the given action once it shows.
        private void RunSolutionOpen( Action<Form> onDialog )
        {
            Exception failure = null;
            // This Timer ticks through this thread's message loop, so it still fires while Run is
            // blocked showing the dialog; every 100 ms it looks for the form.
            Timer timer = new Timer { Interval = 100 };
            timer.Tick += ( sender, e ) =>
            {
                Form form = Application.OpenForms.Cast<Form>().FirstOrDefault( f => f.Name == "ChooseFile" );
                if ( form == null )
                {
                    return;
                }
                // Stopped before acting, so a later tick can't call onDialog again while it is
                // still running.
                timer.Stop();
                try
                {
                    onDialog( form );
                }
                catch ( Exception exception )
                {
                    // An assertion failing inside the tick handler would be lost in the dialog's
                    // event, so it is kept and the form closed to let Run return; it is rethrown
                    // below.
                    failure = exception;
                    form.Close();
                }
            };
            timer.Start();
            Assert.True( Run( "SolutionOpen" ) );
            timer.Dispose();
            if ( failure != null )
            {
                throw failure;
            }
        }

        private static T Control<T>( Form form, string name ) where T : Control
        {
            // Find searches nested controls too; Single throws unless exactly one control has that
            // name.
            return (T) form.Controls.Find( name, true ).Single();
        }

        private static string[] Listed( Form form )
        {
            // Sorted by text, so assertions don't depend on the order the dialog lists files in.
            return Control<ListView>( form, "matchingFiles" ).Items.Cast<ListViewItem>().Select( i => i.Text ).OrderBy( t => t ).ToArray();
        }

        // Raises a control's event as a key press or a click on it would.
        private static void Raise( Control control, string handler, EventArgs e )
        {
            // OnKeyDown and OnDoubleClick are protected, so they are called through reflection to
            // raise the event just as real input would.
            typeof( Control ).GetMethod( handler, BindingFlags.NonPublic | BindingFlags.Instance ).Invoke( control, new object[] { e } );
        }

        private static void Search( Form form, string tokens, string limit = "" )
        {
            Control<TextBox>( form, "displayLimit" ).Text = limit;
            Control<TextBox>( form, "searchTokens" ).Text = tokens;
        }

        [Fact]
        public void LoadingAddsTheThreeCommandsAndReportsThemEnabled()
        {
            Load();
            // Names are the add-in's ProgID plus the command name, as Host's Register builds them.
            string[] commands = { "SolutionOpen.Connect.SolutionOpen", "SolutionOpen.Connect.HeaderFlip", "SolutionOpen.Connect.RefreshFileList" };
            Assert.Equal( commands.OrderBy( c => c ), host.Commands.OrderBy( c => c ) );

            foreach ( string command in commands.Concat( new[] { "Other.Command" } ) )
            {
                vsCommandStatus status = vsCommandStatus.vsCommandStatusUnsupported;
                object text = null;
                addIn.QueryStatus( command, vsCommandStatusTextWanted.vsCommandStatusTextWantedNone, ref status, ref text );
                Assert.Equal( command == "Other.Command" ? vsCommandStatus.vsCommandStatusUnsupported
                    : vsCommandStatus.vsCommandStatusEnabled | vsCommandStatus.vsCommandStatusSupported, status );
            }
        }

        [Fact]
        public void SolutionOpenOpensTheChosenFileFromAnySubFolderOrSubProject()
        {
            MakeFile( "app/main.cpp" );
            string socket = MakeFile( "app/src/net/Socket.cpp" );
            MakeFile( "lib/Foo.h" );
            // The project file makes Host list plugin as a sub-project, yet Plugin.cpp and
            // Plugin.vcxproj are still expected in the list, so the add-in must walk into
            // sub-projects.
            MakeFile( "lib/plugin/Plugin.vcxproj" );
            MakeFile( "lib/plugin/Plugin.cpp" );
            Load( "app", "lib" );

            RunSolutionOpen( form =>
            {
                Assert.Equal( new[] { "Foo.h", "main.cpp", "Plugin.cpp", "Plugin.vcxproj", "Socket.cpp" }, Listed( form ) );
                Search( form, "sock" );
                Assert.Equal( new[] { "Socket.cpp" }, Listed( form ) );
                Assert.Equal( "1", Control<TextBox>( form, "numberOfMatchingFiles" ).Text );
                Control<Button>( form, "openButton" ).PerformClick();
            } );

            Assert.Equal( new[] { "Opened " + socket }, Printed() );
        }

        [Fact]
        public void HeaderFlipOpensTheNextFileWithTheSameBaseName()
        {
            string cpp = MakeFile( "app/Foo.cpp" );
            string header = MakeFile( "lib/include/Foo.h" );
            string lonely = MakeFile( "lib/Bar.h" );
            Load( "app", "lib" );

            // No document is open yet, so HeaderFlip reports the command as unhandled and opens
            // nothing.
            Assert.False( Run( "HeaderFlip" ) );
            host.Dte.ItemOperations.OpenFile( cpp );
            Assert.True( Run( "HeaderFlip" ) );
            Run( "HeaderFlip" );
            host.Dte.ItemOperations.OpenFile( lonely );
            Run( "HeaderFlip" );

            // Foo.cpp flips to lib/include/Foo.h and back to Foo.cpp; Bar.h has no partner, so the
            // last flip adds no line.
            Assert.Equal( new[] { "Opened " + cpp, "Opened " + header, "Opened " + cpp, "Opened " + lonely }, Printed() );
        }

        [Fact]
        public void RefreshFileListFindsFilesAddedSinceTheLastRead()
        {
            string cpp = MakeFile( "app/Foo.cpp" );
            Load( "app" );
            host.Dte.ItemOperations.OpenFile( cpp );
            Run( "HeaderFlip" );

            // The first flip found no Foo.h. This one is created after the list was read, so the
            // next flip still opens nothing; only after RefreshFileList does the third flip open
            // it.
            string header = MakeFile( "app/Foo.h" );
            Run( "HeaderFlip" );
            Assert.True( Run( "RefreshFileList" ) );
            Run( "HeaderFlip" );

            Assert.Equal( new[] { "Opened " + cpp, "Opened " + header }, Printed() );
        }

        [Fact]
        public void EverySearchTokenMustMatchTheFileNameAndBadOnesAreIgnored()
        {
            MakeFile( "app/Foo.cpp" );
            MakeFile( "app/Foo.h" );
            MakeFile( "app/foolib/Bar.cpp" );
            Load( "app" );

            RunSolutionOpen( form =>
            {
                // Both tokens, upper case and separated by two spaces, must each match: only
                // Foo.cpp contains "foo" and "cpp".
                Search( form, "FOO  CPP" );
                Assert.Equal( new[] { "Foo.cpp" }, Listed( form ) );
                // The unusable "[" token is dropped instead of hiding every file. Bar.cpp stays
                // out although its folder is foolib, because matching is on the file name only.
                Search( form, "foo [" );
                Assert.Equal( new[] { "Foo.cpp", "Foo.h" }, Listed( form ) );
                form.Close();
            } );
        }

        [Fact]
        public void MatchesThatReachTheDisplayLimitAreCountedButNotListed()
        {
            MakeFile( "app/a.cpp" );
            MakeFile( "app/b.cpp" );
            Load( "app" );

            RunSolutionOpen( form =>
            {
                // Two matches with a limit of 2 reach the limit, so the count reads 2 but nothing
                // is listed; a limit of 3 lists both files.
                Search( form, "", "2" );
                Assert.Empty( Listed( form ) );
                Assert.Equal( "2", Control<TextBox>( form, "numberOfMatchingFiles" ).Text );
                Search( form, "", "3" );
                Assert.Equal( 2, Listed( form ).Length );
                form.Close();
            } );
        }

        [Fact]
        public void CancelAndEscapeOpenNothingEnterAndDoubleClickOpenAndTheSearchComesBack()
        {
            string cpp = MakeFile( "app/Foo.cpp" );
            MakeFile( "app/Bar.cpp" );
            Load( "app" );

            RunSolutionOpen( form =>
            {
                Search( form, "foo", "5" );
                // Cancelling keeps the search: the next dialog must show "foo" and "5" again.
                Control<Button>( form, "cancelButton" ).PerformClick();
            } );
            RunSolutionOpen( form =>
            {
                Assert.Equal( "foo", Control<TextBox>( form, "searchTokens" ).Text );
                Assert.Equal( "5", Control<TextBox>( form, "displayLimit" ).Text );
                Raise( Control<TextBox>( form, "searchTokens" ), "OnKeyDown", new KeyEventArgs( Keys.Escape ) );
            } );
            // Neither Cancel nor Escape opened a file.
            Assert.Empty( Printed() );

            // With "foo" remembered from the first dialog, only Foo.cpp matches, so Enter and a
            // double-click each open it.
            RunSolutionOpen( form => Raise( Control<TextBox>( form, "searchTokens" ), "OnKeyDown", new KeyEventArgs( Keys.Return ) ) );
            RunSolutionOpen( form => Raise( Control<ListView>( form, "matchingFiles" ), "OnDoubleClick", EventArgs.Empty ) );
            Assert.Equal( new[] { "Opened " + cpp, "Opened " + cpp }, Printed() );
        }
    }
}
