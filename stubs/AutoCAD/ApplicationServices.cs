// Stand-in for the AutoCAD .NET API (AcMgd/AcDbMgd/AcCoreMgd), for running the plug-in without
// AutoCAD: plain, in memory, no rendering. This file: the application, its documents, system
// variables and the user profile (Autodesk.AutoCAD.ApplicationServices and its Core namespace).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public static class Application
    {
        /// <summary>
        /// The COM application object; here a plain placeholder object.
        /// </summary>
        public static object AcadApplication { get; } = new object();

        public static DialogResult ShowModalDialog(Form formToShow) => formToShow.ShowDialog();
    }

    public delegate void DocumentCollectionEventHandler(object sender, DocumentCollectionEventArgs e);

    public class DocumentCollectionEventArgs : EventArgs
    {
        internal DocumentCollectionEventArgs(Document document)
        {
            this.Document = document;
        }

        public Document Document { get; }
    }

    /// <summary>
    /// The open documents. It starts with one untitled drawing, as AutoCAD does.
    /// </summary>
    public sealed class DocumentCollection : IEnumerable
    {
        private readonly List<Document> documents = new List<Document>();

        internal DocumentCollection()
        {
            this.MdiActiveDocument = new Document(new Database(true, false), false);
            this.documents.Add(this.MdiActiveDocument);
        }

        public event DocumentCollectionEventHandler DocumentCreated;
        public event DocumentCollectionEventHandler DocumentToBeDestroyed;
        public Document MdiActiveDocument { get; private set; }

        public IEnumerator GetEnumerator() => this.documents.ToList().GetEnumerator();

        /// <summary>
        /// Opens a drawing file (the stand-in's text format) as a named document and makes it the
        /// active one. A drawing that is already open is only activated.
        /// </summary>
        public Document Open(string fileName, bool forReadOnly)
        {
            string path = Path.GetFullPath(fileName);
            Document open = this.documents.FirstOrDefault(d => string.Equals(d.Name, path, StringComparison.OrdinalIgnoreCase));
            if (open != null)
            {
                this.MdiActiveDocument = open;
                return open;
            }
            Database db = new Database(false, false);
            db.ReadDwgFile(path, FileShare.Read, true, "");
            Document doc = new Document(db, forReadOnly || (File.GetAttributes(path) & FileAttributes.ReadOnly) != 0);
            this.documents.Add(doc);
            this.MdiActiveDocument = doc;
            this.DocumentCreated?.Invoke(this, new DocumentCollectionEventArgs(doc));
            return doc;
        }

        // Closes the active document; the last one opened becomes the active one.
        internal void Close(Document doc)
        {
            this.DocumentToBeDestroyed?.Invoke(this, new DocumentCollectionEventArgs(doc));
            this.documents.Remove(doc);
            this.MdiActiveDocument = this.documents.LastOrDefault();
        }
    }

    public sealed class Document
    {
        internal Document(Database database, bool readOnly)
        {
            this.Database = database;
            this.IsReadOnly = readOnly;
        }

        public Database Database { get; }
        public Editor Editor { get; } = new Editor();
        public TransactionManager TransactionManager => this.Database.TransactionManager;

        /// <summary>
        /// The full path of a named drawing, else "Drawing1.dwg".
        /// </summary>
        public string Name => this.IsNamedDrawing ? this.Database.Filename : "Drawing1.dwg";
        public bool IsNamedDrawing => this.Database.Filename.Length > 0;
        public bool IsReadOnly { get; }

        public void CloseAndDiscard() => Core.Application.DocumentManager.Close(this);
    }

    public interface IConfigurationSection
    {
        IConfigurationSection OpenSubsection(string name);

        object ReadProperty(string name, object defaultValue);

        void Close();
    }

    /// <summary>
    /// The user profile. Nothing writes to it here, so every property has its default value.
    /// </summary>
    public sealed class UserConfigurationManager
    {
        private readonly ConfigurationSection profile = new ConfigurationSection();

        internal UserConfigurationManager()
        {
        }

        public IConfigurationSection OpenCurrentProfile() => this.profile;

        private sealed class ConfigurationSection : IConfigurationSection
        {
            public IConfigurationSection OpenSubsection(string name) => this;

            public object ReadProperty(string name, object defaultValue) => defaultValue;

            public void Close()
            {
            }
        }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        private static readonly Dictionary<string, object> systemVariables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();
        public static UserConfigurationManager UserConfigurationManager { get; } = new UserConfigurationManager();

        public static object GetSystemVariable(string name) => systemVariables[name];

        /// <summary>
        /// Sets any variable, read-only ones (such as ACADVER) included, so the host can set them.
        /// </summary>
        public static void SetSystemVariable(string name, object value) => systemVariables[name] = value;
    }
}
