// Stand-in for the AutoCAD .NET API (AcMgd/AcDbMgd/AcCoreMgd), for running the plug-in without
// AutoCAD: plain, in memory, no rendering. This file: the Runtime, Geometry, GraphicsInterface and
// Windows namespaces. Only the members that the plug-in, the maker stand-ins and the host call.
using System;

namespace Autodesk.AutoCAD.Runtime
{
    /// <summary>
    /// What AutoCAD calls when it loads (Initialize) and unloads (Terminate) an extension.
    /// </summary>
    public interface IExtensionApplication
    {
        void Initialize();

        void Terminate();
    }

    /// <summary>
    /// Marks a method as the command GlobalName; the host finds these by reflection.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName)
        {
            this.GlobalName = globalName;
        }

        public string GlobalName { get; }
    }

    public enum ErrorStatus
    {
        InvalidInput,
        KeyNotFound,
        DuplicateKey,
        FilerError,
        DuplicateRecordName,
    }

    /// <summary>
    /// The exception the API throws; its Message is the ErrorStatus, e.g. "eKeyNotFound: VALVE".
    /// </summary>
    public class Exception : System.Exception
    {
        public Exception(ErrorStatus errorStatus, string detail)
            : base("e" + errorStatus + ": " + detail)
        {
        }
    }
}

namespace Autodesk.AutoCAD.Geometry
{
    public struct Point3d
    {
        public Point3d(double x, double y, double z)
        {
            this.X = x;
            this.Y = y;
            this.Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public override string ToString() => FormattableString.Invariant($"({this.X},{this.Y},{this.Z})");

        internal Point3d Add(Point3d offset) => new Point3d(this.X + offset.X, this.Y + offset.Y, this.Z + offset.Z);
    }

    /// <summary>
    /// A block reference's transform. Here only a move: the stand-in's block references are
    /// neither scaled nor rotated (the plug-in inserts at scale 1 and rotation 0).
    /// </summary>
    public struct Matrix3d
    {
        internal Matrix3d(Point3d displacement)
        {
            this.Displacement = displacement;
        }

        internal Point3d Displacement { get; }
    }
}

namespace Autodesk.AutoCAD.GraphicsInterface
{
    /// <summary>
    /// Base of everything that can be drawn; DBObject derives from it. Nothing is drawn here.
    /// </summary>
    public abstract class Drawable : IDisposable
    {
        /// <summary>
        /// Closes the managed wrapper; the object itself stays in its database.
        /// </summary>
        public void Dispose()
        {
        }
    }
}

namespace Autodesk.AutoCAD.Windows
{
    /// <summary>
    /// Placeholder so that `using Autodesk.AutoCAD.Windows;` compiles; nothing calls it.
    /// </summary>
    public sealed class Window
    {
        private Window()
        {
        }
    }
}
