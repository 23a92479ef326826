// A plain stand-in for Visual Studio, not a rebuild of it: it loads the add-in as Visual Studio does,
// hands it a solution made of folders (each folder a project) and runs the commands typed on standard input.
// Of EnvDTE's interfaces it serves only the members that the add-in calls, through proxies.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Xml.Linq;
using EnvDTE;
using EnvDTE80;
using Extensibility;

namespace VisualStudio
{
    using Members = Dictionary<string, Func<object[], object>>;

    /// <summary>Serves the named members of an interface; any other member throws NotImplementedException.</summary>
    public class Stub : RealProxy, IRemotingTypeInfo
    {
        private readonly Type type;
        private readonly Members members;

        private Stub( Type type, Members members ) : base( type )
        {
            this.type = type;
            this.members = members;
        }

        public static T Of<T>( Members members )
        {
            return (T) new Stub( typeof( T ), members ).GetTransparentProxy();
        }

        public string TypeName { get { return type.FullName; } set { } }

        public bool CanCastTo( Type fromType, object o )
        {
            return fromType.IsAssignableFrom( type );
        }

        public override IMessage Invoke( IMessage msg )
        {
            IMethodCallMessage call = (IMethodCallMessage) msg;
            Func<object[], object> member;

            if ( !members.TryGetValue( call.MethodName, out member ) )
            {
                return new ReturnMessage( new NotImplementedException( type.Name + "." + call.MethodName ), call );
            }

            object[] args = call.Args;
            return new ReturnMessage( member( args ), args, args.Length, call.LogicalCallContext, call );
        }
    }

    /// <summary>The host: a solution of folders, the add-in's commands, the open document.</summary>
    public class Host
    {
        public readonly DTE2 Dte;
        public readonly HashSet<string> Commands = new HashSet<string>();
        private Document activeDocument;

        public Host( params string[] folders )
        {
            Solution solution = Stub.Of<Solution>( new Members {
                { "get_Projects", a => Stub.Of<Projects>( new Members {
                    { "get_Count", b => folders.Length },
                    { "Item", b => Project( Path.GetFullPath( folders[ Convert.ToInt32( b[ 0 ] ) - 1 ] ) ) } } ) } } );

            ItemOperations itemOperations = Stub.Of<ItemOperations>( new Members {
                { "OpenFile", a => Open( (string) a[ 0 ] ) } } );

            Dte = Stub.Of<DTE2>( new Members {
                { "get_Solution", a => solution },
                { "get_ItemOperations", a => itemOperations },
                { "get_ActiveDocument", a => activeDocument },
                { "get_Commands", a => Stub.Of<Commands2>( new Members { { "AddNamedCommand2", Register } } ) } } );
        }

        private static Project Project( string folder )
        {
            return Stub.Of<Project>( new Members { { "get_ProjectItems", a => Items( folder ) } } );
        }

        // A folder's items are read from the disk each time they are listed, as a project file would be read again.
        // A sub-folder that holds a project file (*.*proj) is a sub-project: an entry with no files of its own.
        private static ProjectItems Items( string folder )
        {
            return Stub.Of<ProjectItems>( new Members {
                { "GetEnumerator", a => Directory.GetDirectories( folder ).OrderBy( d => d )
                    .Select( d => Directory.GetFiles( d, "*.*proj" ).Length > 0
                        ? Item( null, EnvDTE.Constants.vsProjectItemKindSubProject, null, Project( d ) )
                        : Item( d, EnvDTE.Constants.vsProjectItemKindPhysicalFolder, Items( d ), null ) )
                    .Concat( Directory.GetFiles( folder ).OrderBy( f => f )
                    .Select( f => Item( f, EnvDTE.Constants.vsProjectItemKindPhysicalFile, null, null ) ) )
                    .ToList().GetEnumerator() } } );
        }

        private static ProjectItem Item( string path, string kind, ProjectItems items, Project subProject )
        {
            // get_FileNames ignores its index argument and always gives the one path, where Visual
            // Studio gives the file at the 1-based index passed. For a sub-project the path is
            // null, so reading its FileNames throws here.
            return Stub.Of<ProjectItem>( new Members {
                { "get_Kind", a => kind },
                { "get_FileCount", a => (short) ( path == null ? 0 : 1 ) },
                { "get_FileNames", a => path.Replace( '/', '\\' ) },
                { "get_ProjectItems", a => items },
                { "get_SubProject", a => subProject } } );
        }

        private object Register( object[] args )
        {
            string name = ( (AddIn) args[ 0 ] ).ProgID + "." + args[ 1 ];
            Commands.Add( name );
            Console.WriteLine( "Added command " + name );
            return null;
        }

        private object Open( string path )
        {
            Console.WriteLine( "Opened " + path );
            activeDocument = Stub.Of<Document>( new Members { { "get_FullName", a => path } } );
            return null;
        }

        /// <summary>Loads the add-in that SolutionOpen.AddIn names and connects it in UI-setup mode.</summary>
        public IDTCommandTarget Load()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            XNamespace ns = "http://schemas.microsoft.com/AutomationExtensibility";
            XElement addInElement = XDocument.Load( Path.Combine( folder, "SolutionOpen.AddIn" ) ).Root.Element( ns + "Addin" );
            string progId = (string) addInElement.Element( ns + "FullClassName" );

            object connect = Assembly.LoadFrom( Path.Combine( folder, (string) addInElement.Element( ns + "Assembly" ) ) ).CreateInstance( progId );
            AddIn addIn = Stub.Of<AddIn>( new Members { { "get_ProgID", a => progId } } );
            Array custom = new object[ 0 ];
            ( (IDTExtensibility2) connect ).OnConnection( Dte, ext_ConnectMode.ext_cm_UISetup, addIn, ref custom );
            return (IDTCommandTarget) connect;
        }

        /// <summary>Runs a command as the Command Window does; returns whether the add-in handled it.</summary>
        public bool Run( IDTCommandTarget target, string name )
        {
            if ( !Commands.Contains( name ) )
            {
                Console.WriteLine( "Command \"" + name + "\" is not valid." );
                return false;
            }

            vsCommandStatus status = vsCommandStatus.vsCommandStatusUnsupported;
            object text = null, varIn = null, varOut = null;
            bool handled = false;
            target.QueryStatus( name, vsCommandStatusTextWanted.vsCommandStatusTextWantedNone, ref status, ref text );

            if ( ( status & vsCommandStatus.vsCommandStatusEnabled ) != 0 )
            {
                target.Exec( name, vsCommandExecOption.vsCommandExecOptionDoDefault, ref varIn, ref varOut, ref handled );
            }

            return handled;
        }

        [STAThread]
        public static void Main( string[] args )
        {
            Host host = new Host( args );
            IDTCommandTarget addIn = host.Load();
            string line;

            while ( ( line = Console.ReadLine() ) != null )
            {
                if ( line.Trim().Length > 0 )
                {
                    host.Run( addIn, line.Trim() );
                }
            }
        }
    }
}
