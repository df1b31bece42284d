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
        private static readonly object acadApplication = new AcadApplicationStandIn();

        /// <summary>
        /// The COM application object; here a plain placeholder object.
        /// </summary>
        public static object AcadApplication => acadApplication;

        /// <summary>
        /// Not in AutoCAD: when the host sets this, ShowModalDialog hands the form to it instead
        /// of calling Form.ShowDialog (for running without a display).
        /// </summary>
        public static Func<Form, DialogResult> ModalDialogHandler { get; set; }

        public static DialogResult ShowModalDialog(Form formToShow) => ModalDialogHandler != null ? ModalDialogHandler(formToShow) : formToShow.ShowDialog();

        private sealed class AcadApplicationStandIn
        {
            public override string ToString() => "AutoCAD.Application (stand-in)";
        }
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
        private int untitledCount;

        internal DocumentCollection()
        {
            this.Add(null);
        }

        public event DocumentCollectionEventHandler DocumentCreated;
        public event DocumentCollectionEventHandler DocumentToBeDestroyed;
        public Document MdiActiveDocument { get; set; }
        public int Count => this.documents.Count;

        public IEnumerator GetEnumerator() => this.documents.ToList().GetEnumerator();

        /// <summary>
        /// Opens a drawing file (the stand-in's text format) as a named document and makes it the
        /// active one. A drawing that is already open is only activated.
        /// </summary>
        public Document Open(string fileName, bool forReadOnly)
        {
            string path = Path.GetFullPath(fileName);
            Document open = this.documents.FirstOrDefault(d => d.IsNamedDrawing && string.Equals(d.Name, path, StringComparison.OrdinalIgnoreCase));
            if (open != null)
            {
                this.MdiActiveDocument = open;
                return open;
            }
            Database db = new Database(false, false);
            db.ReadDwgFile(path, FileShare.Read, true, "");
            bool readOnly = forReadOnly || (File.GetAttributes(path) & FileAttributes.ReadOnly) != 0;
            return this.AddDocument(new Document(db, null, readOnly));
        }

        /// <summary>
        /// A new untitled document, from a template drawing when that file exists.
        /// </summary>
        public Document Add(string templateFileName)
        {
            Database db = new Database(true, false);
            if (!string.IsNullOrEmpty(templateFileName) && File.Exists(templateFileName))
            {
                db.ReadDwgFile(templateFileName, FileShare.Read, true, "");
                db.IsNamed = false;
            }
            this.untitledCount++;
            return this.AddDocument(new Document(db, "Drawing" + this.untitledCount + ".dwg", false));
        }

        private Document AddDocument(Document doc)
        {
            this.documents.Add(doc);
            this.MdiActiveDocument = doc;
            this.DocumentCreated?.Invoke(this, new DocumentCollectionEventArgs(doc));
            return doc;
        }

        internal void Close(Document doc)
        {
            if (!this.documents.Contains(doc))
            {
                return;
            }
            this.DocumentToBeDestroyed?.Invoke(this, new DocumentCollectionEventArgs(doc));
            this.documents.Remove(doc);
            if (this.MdiActiveDocument == doc)
            {
                this.MdiActiveDocument = this.documents.LastOrDefault();
            }
            doc.Database.Dispose();
        }
    }

    public sealed class Document
    {
        private readonly string untitledName;

        internal Document(Database database, string untitledName, bool readOnly)
        {
            this.Database = database;
            this.untitledName = untitledName;
            this.IsReadOnly = readOnly;
            this.Editor = new Editor(this);
        }

        public Database Database { get; }
        public Editor Editor { get; }
        public TransactionManager TransactionManager => this.Database.TransactionManager;

        /// <summary>
        /// The full path of a named drawing, else "DrawingN.dwg".
        /// </summary>
        public string Name => this.Database.IsNamed ? this.Database.Filename : this.untitledName;
        public bool IsNamedDrawing => this.Database.IsNamed;
        public bool IsReadOnly { get; }

        public void CloseAndDiscard() => Core.Application.DocumentManager.Close(this);

        /// <summary>
        /// Saves (raising the database's BeginSave) and closes.
        /// </summary>
        public void CloseAndSave(string fileName)
        {
            this.Database.SaveAs(fileName, DwgVersion.Current);
            this.CloseAndDiscard();
        }

        public override string ToString() => this.Name;
    }

    public interface IConfigurationSection
    {
        IConfigurationSection OpenSubsection(string name);

        object ReadProperty(string name, object defaultValue);

        void WriteProperty(string name, object value);

        void Close();
    }

    /// <summary>
    /// The user profile, kept in memory; sections are made when first opened.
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
            private readonly Dictionary<string, ConfigurationSection> sections = new Dictionary<string, ConfigurationSection>(StringComparer.OrdinalIgnoreCase);
            private readonly Dictionary<string, object> properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

            public IConfigurationSection OpenSubsection(string name)
            {
                if (!this.sections.TryGetValue(name, out ConfigurationSection section))
                {
                    section = new ConfigurationSection();
                    this.sections.Add(name, section);
                }
                return section;
            }

            public object ReadProperty(string name, object defaultValue) => this.properties.TryGetValue(name, out object value) ? value : defaultValue;

            public void WriteProperty(string name, object value) => this.properties[name] = value;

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
        private static readonly Dictionary<string, object> systemVariables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        {
            { "ACADVER", "24.1s (LMS Tech)" },
        };

        private static DocumentCollection documentManager;
        public static DocumentCollection DocumentManager => documentManager ?? (documentManager = new DocumentCollection());
        public static UserConfigurationManager UserConfigurationManager { get; } = new UserConfigurationManager();

        /// <summary>
        /// An unknown name throws eInvalidInput, as in AutoCAD.
        /// </summary>
        public static object GetSystemVariable(string name)
        {
            return systemVariables.TryGetValue(name, out object value) ? value : throw new Autodesk.AutoCAD.Runtime.Exception(Autodesk.AutoCAD.Runtime.ErrorStatus.InvalidInput, name);
        }

        /// <summary>
        /// Sets any variable, read-only ones (such as ACADVER) included, so the host can set them.
        /// </summary>
        public static void SetSystemVariable(string name, object value) => systemVariables[name] = value;
    }
}
