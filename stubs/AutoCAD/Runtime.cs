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
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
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
        InvalidInput = 5,
        KeyNotFound = 64,
        DuplicateKey = 69,
        FileNotFound = 83,
        FilerError = 85,
        NullObjectId = 99,
        WasErased = 104,
        NotInDatabase = 107,
        DuplicateRecordName = 121,
        UnknownHandle = 128,
        NoActiveTransactions = 183,
    }

    /// <summary>
    /// The exception the API throws, carrying an ErrorStatus (its Message is e.g. "eKeyNotFound").
    /// </summary>
    public class Exception : System.Exception
    {
        public Exception(ErrorStatus errorStatus)
            : this(errorStatus, null)
        {
        }

        public Exception(ErrorStatus errorStatus, string detail)
            : base("e" + errorStatus + (detail == null ? "" : ": " + detail))
        {
            this.ErrorStatus = errorStatus;
        }

        public ErrorStatus ErrorStatus { get; }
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

        public static Point3d Origin => new Point3d(0, 0, 0);
        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public Point3d TransformBy(Matrix3d leftSide) => leftSide.Apply(this);

        public override string ToString() => FormattableString.Invariant($"({this.X},{this.Y},{this.Z})");
    }

    public struct Scale3d
    {
        public Scale3d(double factor)
        {
            this.X = factor;
            this.Y = factor;
            this.Z = factor;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }
    }

    /// <summary>
    /// A 4x4 transformation matrix, row-major, acting on column vectors.
    /// </summary>
    public struct Matrix3d
    {
        private readonly double[] m;

        public Matrix3d(double[] data)
        {
            if (data == null || data.Length != 16)
            {
                throw new ArgumentException("A Matrix3d takes 16 values.", nameof(data));
            }
            this.m = (double[])data.Clone();
        }

        public static Matrix3d Identity => new Matrix3d(new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 });
        public double this[int row, int column] => this.m == null ? (row == column ? 1 : 0) : this.m[row * 4 + column];

        public static Matrix3d operator *(Matrix3d a, Matrix3d b)
        {
            double[] r = new double[16];
            for (int i = 0; i < 4; i++)
            {
                for (int j = 0; j < 4; j++)
                {
                    double s = 0;
                    for (int k = 0; k < 4; k++)
                    {
                        s += a[i, k] * b[k, j];
                    }
                    r[i * 4 + j] = s;
                }
            }
            return new Matrix3d(r);
        }

        /// <summary>
        /// Uniform scale, then rotation about Z, then a move to origin: a block insertion.
        /// </summary>
        internal static Matrix3d Insertion(Point3d origin, double scale, double rotation)
        {
            double c = Math.Cos(rotation) * scale;
            double s = Math.Sin(rotation) * scale;
            return new Matrix3d(new double[] { c, -s, 0, origin.X, s, c, 0, origin.Y, 0, 0, scale, origin.Z, 0, 0, 0, 1 });
        }

        /// <summary>
        /// How much the matrix stretches lengths in the XY plane.
        /// </summary>
        internal double ScaleFactor => Math.Sqrt(this[0, 0] * this[0, 0] + this[1, 0] * this[1, 0]);

        internal Point3d Apply(Point3d p) => new Point3d(this.Row(0, p), this.Row(1, p), this.Row(2, p));

        private double Row(int i, Point3d p) => this[i, 0] * p.X + this[i, 1] * p.Y + this[i, 2] * p.Z + this[i, 3];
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
