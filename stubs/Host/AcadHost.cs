// Host stand-in: does AutoCAD's part for running the plug-in without AutoCAD, and no more. It loads
// the plug-in (NETLOAD), calls Initialize and Terminate, opens drawings of the AutoCAD stand-in's
// text format (stubs/AutoCAD/DrawingFile.cs), reads typed lines and dispatches plug-in commands to
// their [CommandMethod]s; the Editor's prompts read their answers from the same lines.
// Its own commands: OPEN file, SAVE [file], CLOSE, LIST, QUIT.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace AcadHost
{
    public class AcadHost
    {
        /// <summary>
        /// The version this host reports (R24.1), within what the plug-in accepts.
        /// </summary>
        public const string AcadVersion = "24.1s (LMS Tech)";

        private readonly Dictionary<string, MethodInfo> commands = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<Type, object> instances = new Dictionary<Type, object>();
        private IExtensionApplication application;

        /// <summary>
        /// The profile's roamable root folder holds the profile's databases (in its AcDb folder).
        /// </summary>
        public AcadHost(string roamableRootFolder)
        {
            AcApp.SetSystemVariable("ACADVER", AcadVersion);
            HostApplicationServices.Current.RoamableRootFolder = roamableRootFolder;
        }

        public Assembly Plugin { get; private set; }

        /// <summary>
        /// NETLOAD: loads the assembly, calls its IExtensionApplication's Initialize and finds its
        /// commands.
        /// </summary>
        public void Load(string pluginPath)
        {
            this.Plugin = Assembly.LoadFrom(pluginPath);
            Type[] types = this.Plugin.GetTypes();
            foreach (MethodInfo method in types.SelectMany(t => t.GetMethods()))
            {
                CommandMethodAttribute attribute = method.GetCustomAttribute<CommandMethodAttribute>();
                if (attribute != null)
                {
                    this.commands[attribute.GlobalName] = method;
                }
            }
            Type appType = types.FirstOrDefault(t => typeof(IExtensionApplication).IsAssignableFrom(t) && !t.IsAbstract);
            if (appType != null)
            {
                this.application = (IExtensionApplication)Activator.CreateInstance(appType);
                this.application.Initialize();
            }
        }

        public void Terminate()
        {
            this.application?.Terminate();
        }

        /// <summary>
        /// Reads lines until QUIT or the end of the input; the Editor's prompts read the same input.
        /// </summary>
        public void Run(TextReader input)
        {
            Editor.Input = input;
            string line;
            while ((line = input.ReadLine()) != null && this.Execute(line))
            {
            }
        }

        /// <summary>
        /// Runs one typed line; false for QUIT.
        /// </summary>
        public bool Execute(string line)
        {
            string[] words = line.Trim().Split(new[] { ' ' }, 2);
            string name = words[0];
            string argument = words.Length > 1 ? words[1].Trim().Trim('"') : null;
            Document doc = AcApp.DocumentManager.MdiActiveDocument;
            try
            {
                switch (name.ToUpperInvariant())
                {
                    case "":
                        return true;
                    case "QUIT":
                        return false;
                    case "OPEN":
                        AcApp.DocumentManager.Open(argument, false);
                        return true;
                    case "SAVE":
                        doc.Database.SaveAs(argument ?? doc.Name, DwgVersion.Current);
                        return true;
                    case "CLOSE":
                        doc.CloseAndDiscard();
                        return true;
                    case "LIST":
                        Console.Out.Write("\n" + List(doc));
                        return true;
                }
                if (!this.commands.TryGetValue(name, out MethodInfo method))
                {
                    doc.Editor.WriteMessage("\nUnknown command \"" + name + "\".");
                    return true;
                }
                object instance = null;
                if (!method.IsStatic && !this.instances.TryGetValue(method.DeclaringType, out instance))
                {
                    instance = this.instances[method.DeclaringType] = Activator.CreateInstance(method.DeclaringType);
                }
                method.Invoke(instance, null);
            }
            catch (System.Exception e)
            {
                Console.Out.WriteLine("\n" + name + ": " + (e.InnerException ?? e).Message);
            }
            return true;
        }

        /// <summary>
        /// The drawing's block references, one a line: layout, block, handle, layer, position and
        /// attribute values.
        /// </summary>
        public static string List(Document doc)
        {
            System.Text.StringBuilder text = new System.Text.StringBuilder();
            using (Transaction tr = doc.TransactionManager.StartTransaction())
            {
                DBDictionary layouts = (DBDictionary)tr.GetObject(doc.Database.LayoutDictionaryId, OpenMode.ForRead);
                foreach (DBDictionaryEntry entry in layouts)
                {
                    Layout layout = (Layout)tr.GetObject(entry.Value, OpenMode.ForRead);
                    BlockTableRecord space = (BlockTableRecord)tr.GetObject(layout.BlockTableRecordId, OpenMode.ForRead);
                    foreach (ObjectId id in space)
                    {
                        if (tr.GetObject(id, OpenMode.ForRead) is BlockReference reference)
                        {
                            text.Append(entry.Key + " " + reference.Name + " " + reference.Handle + " layer=" + reference.Layer + " at " + reference.Position);
                            foreach (ObjectId attributeId in reference.AttributeCollection)
                            {
                                AttributeReference attribute = (AttributeReference)tr.GetObject(attributeId, OpenMode.ForRead);
                                text.Append(" " + attribute.Tag + "=" + attribute.TextString);
                            }
                            text.AppendLine();
                        }
                    }
                }
            }
            return text.ToString();
        }

        /// <summary>
        /// AcadHost [drawing] [--profile folder] [--plugin file]: loads the plug-in, opens the drawing,
        /// then reads commands from the standard input.
        /// </summary>
        public static int Main(string[] args)
        {
            string here = AppDomain.CurrentDomain.BaseDirectory;
            string profile = Path.Combine(Environment.CurrentDirectory, "profile");
            string plugin = Path.Combine(here, "FENROTOR.AcDbMgd.dll");
            string drawing = null;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--profile") profile = args[++i];
                else if (args[i] == "--plugin") plugin = args[++i];
                else drawing = args[i];
            }
            Editor.Input = Console.In;
            AcadHost host = new AcadHost(Path.GetFullPath(profile));
            host.Load(plugin);
            if (drawing != null)
            {
                host.Execute("OPEN " + drawing);
            }
            host.Run(Console.In);
            host.Terminate();
            Console.Out.WriteLine();
            return 0;
        }
    }
}
