// Stand-in for the maker's JTBW_AutoCAD library, written from its callers in src/ (the real library
// is not available here). Only the members the plug-in calls, over the AutoCAD stand-in (AcMgd).
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;

namespace JTBW_AutoCAD
{
    public static class Commons1
    {
        public static Editor ThisEditor()
        {
            return ThisDocument().Editor;
        }

        public static Document ThisDocument()
        {
            return Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        }

        /// <summary>
        /// Does nothing: no key is checked or made valid here.
        /// </summary>
        public static void Activate(string key)
        {
        }
    }

    public static class Commons2
    {
        /// <summary>
        /// Does nothing: no key is checked or made valid here.
        /// </summary>
        public static void Activate(string key)
        {
        }
    }
}
