/*
 * Main checks the argument count and composes the connector. It then assigns Settings and
 * subscribes to the log before Run makes the single call, so messages logged during the command
 * are printed. The connector is disposed when Run returns or throws. Exit code 2 means too few
 * arguments, 1 means any exception, including an unknown command, and 0 means success.
 */
using System;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using System.Reflection;
using Qualeto.Connector;
using Qualeto.Connectors;

namespace ConnectorHost
{
    /// <summary>
    /// Does for one connector what the Qualeto host does: composes it by MEF with the "ConnectionServices"
    /// export, gives it its settings XML, prints every log message and runs one command.
    /// </summary>
    public static class Program
    {
        private const string Usage =
            "ConnectorHost <connector.dll> <connections-file> <settings.xml> <command> [arguments]\n" +
            "commands:\n" +
            "  describe                          print the settings description\n" +
            "  upload <file>                     Upload(file)\n" +
            "  upload-external <file> [tag=value ...]  UploadExternal(file, metadata values)\n" +
            "  export                            print Export()\n" +
            "  import <exported> <destination>   Import(0, exported, destination), then print the settings\n" +
            "  setup                             open the setup dialog (Windows only), then print the settings";

        /// <summary>
        /// WPF windows, such as the setup dialog, need a single-threaded apartment thread.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            if (args.Length < 4)
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }

            try
            {
                using (var connector = Compose(args[0], new ConnectionServices(args[1])))
                {
                    // A settings path that doesn't exist leaves Settings null instead of failing.
                    connector.Settings = File.Exists(args[2]) ? File.ReadAllText(args[2]) : null;
                    connector.LogMessageEvent += (sender, e) => Console.WriteLine("[{0}] {1}", e.LogType, e.Message);
                    // Words after the command become its arguments. A missing one surfaces as an
                    // IndexOutOfRangeException, reported with exit code 1.
                    Console.WriteLine(Run(connector, args[3], args.Skip(4).ToArray()));
                }
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("{0}: {1}", ex.GetType().Name, ex.Message);
                return 1;
            }
        }

        public static IQualetoConnector Compose(string assemblyPath, IConnectionServices connectionServices)
        {
            // Where WPF is missing (Mono), the connector's views can't load: the catalog takes the types that do.
            var assembly = Assembly.LoadFrom(Path.GetFullPath(assemblyPath));
            Type[] types;
            try
            {
                // When some types fail to load, the exception's Types array holds null in their
                // places, and the rest are kept.
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                types = e.Types.Where(t => t != null).ToArray();
            }
            // Only types with an Export attribute declared on the type itself enter the catalog,
            // so the container never instantiates the others.
            var container = new CompositionContainer(new TypeCatalog(types.Where(IsExported)));
            var batch = new CompositionBatch();
            // The connector must import IConnectionServices under exactly this contract name to
            // receive the host's instance.
            batch.AddExportedValue("ConnectionServices", connectionServices);
            container.Compose(batch);
            // Throws unless the catalog yields exactly one IQualetoConnector export.
            return container.GetExportedValue<IQualetoConnector>();
        }

        private static bool IsExported(Type type)
        {
            try
            {
                // Reading attributes can fail with TypeLoadException when their types can't be
                // resolved, and such types are left out.
                return type.IsDefined(typeof(ExportAttribute), false);
            }
            catch (TypeLoadException)
            {
                return false;
            }
        }

        private static string Run(IQualetoConnector connector, string command, string[] args)
        {
            switch (command)
            {
                case "describe":
                    return connector.Description + Environment.NewLine + connector.SettingsDescription;
                case "upload":
                    connector.Upload(Path.GetFullPath(args[0]));
                    return "uploaded " + args[0];
                case "upload-external":
                    // Each "tag=value" splits at its first '=': "a=b=c" gives tag a with value
                    // "b=c", and a bare "a" gives an empty value. A repeated tag makes
                    // ToDictionary throw.
                    var metadata = args.Skip(1).Select(a => a.Split(new[] { '=' }, 2)).ToDictionary(p => p[0], p => p.Length > 1 ? p[1] : "");
                    connector.UploadExternal(Path.GetFullPath(args[0]), metadata, Path.GetFileName(args[0]), null);
                    return "uploaded " + args[0];
                case "export":
                    // A connector that doesn't implement IQualetoImportExportConnector fails here
                    // with InvalidCastException, as it does for import.
                    return ((IQualetoImportExportConnector)connector).Export();
                case "import":
                    ((IQualetoImportExportConnector)connector).Import(0, args[0], Path.GetFullPath(args[1]));
                    return connector.Settings;
                case "setup":
                    connector.Setup();
                    return connector.Settings;
                default:
                    throw new ArgumentException("unknown command: " + command);
            }
        }
    }
}
