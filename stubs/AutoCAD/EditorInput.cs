// Stand-in for the AutoCAD .NET API (AcMgd/AcDbMgd/AcCoreMgd), for running the plug-in without
// AutoCAD: plain, in memory, no rendering. This file: the editor (command line), its prompts and
// their results (Autodesk.AutoCAD.EditorInput).
using System;
using System.Globalization;
using System.IO;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus
    {
        Cancel = -5002,
        Error = -5001,
        None = 5000,
        OK = 5100,
    }

    /// <summary>
    /// The command line of one document. Messages go to Output and are kept (Messages for this
    /// editor, Transcript for all). Prompts read their answers, one line each, from Input; the end
    /// of Input (or no Input, or a line "*Cancel*") cancels the prompt.
    /// </summary>
    public sealed class Editor
    {
        private static readonly StringBuilder transcript = new StringBuilder();
        private static TextWriter output;
        private static bool outputSet;
        private readonly StringBuilder messages = new StringBuilder();

        internal Editor(Document document)
        {
            this.Document = document;
        }

        /// <summary>
        /// Where prompts read their answers; set by the host. Null means every prompt is cancelled.
        /// </summary>
        public static TextReader Input { get; set; }

        /// <summary>
        /// Where messages and prompts are written; Console.Out unless the host sets it (null: nowhere).
        /// </summary>
        public static TextWriter Output
        {
            get => outputSet ? output : Console.Out;
            set
            {
                output = value;
                outputSet = true;
            }
        }

        /// <summary>
        /// Whether answers read from Input are written back after their prompt, as typed text is.
        /// </summary>
        public static bool EchoInput { get; set; } = true;

        /// <summary>
        /// Everything every editor wrote (messages, prompts and echoed answers).
        /// </summary>
        public static string Transcript => transcript.ToString();

        public static void ClearTranscript()
        {
            transcript.Clear();
        }

        public Document Document { get; }

        /// <summary>
        /// Everything this editor wrote.
        /// </summary>
        public string Messages => this.messages.ToString();

        public void WriteMessage(string message, params object[] parameter)
        {
            if (parameter != null && parameter.Length > 0)
            {
                message = string.Format(CultureInfo.CurrentCulture, message, parameter);
            }
            this.Write(message);
        }

        // Nothing is drawn.
        public void Regen()
        {
        }

        public PromptResult GetString(string message) => this.GetString(new PromptStringOptions(message));

        public PromptResult GetString(PromptStringOptions options)
        {
            string answer = this.Ask(options.Message, options.UseDefaultValue && !string.IsNullOrEmpty(options.DefaultValue) ? options.DefaultValue : null);
            if (answer == null)
            {
                return new PromptResult(PromptStatus.Cancel, null);
            }
            if (answer.Length == 0 && options.UseDefaultValue)
            {
                return new PromptResult(PromptStatus.OK, options.DefaultValue ?? "");
            }
            if (!options.AllowSpaces)
            {
                answer = answer.Trim();
                int space = answer.IndexOf(' ');
                if (space >= 0)
                {
                    answer = answer.Substring(0, space);
                }
            }
            return new PromptResult(PromptStatus.OK, answer);
        }

        public PromptIntegerResult GetInteger(PromptIntegerOptions options)
        {
            while (true)
            {
                string answer = this.Ask(options.Message, options.UseDefaultValue ? options.DefaultValue.ToString(CultureInfo.InvariantCulture) : null);
                if (answer == null)
                {
                    return new PromptIntegerResult(PromptStatus.Cancel, 0, null);
                }
                answer = answer.Trim();
                if (answer.Length == 0)
                {
                    if (options.UseDefaultValue)
                    {
                        return new PromptIntegerResult(PromptStatus.OK, options.DefaultValue, "");
                    }
                    if (options.AllowNone)
                    {
                        return new PromptIntegerResult(PromptStatus.None, 0, "");
                    }
                    continue;
                }
                bool isInteger = int.TryParse(answer, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value);
                string error = !isInteger ? "Requires an integer value."
                    : value < 0 && !options.AllowNegative ? "Value must be positive."
                    : value == 0 && !options.AllowZero ? "Value must be nonzero."
                    : value < options.LowerLimit || value > options.UpperLimit ? "Value must be between " + Math.Max(options.LowerLimit, options.AllowNegative ? int.MinValue : 0) + " and " + options.UpperLimit + "."
                    : null;
                if (error == null)
                {
                    return new PromptIntegerResult(PromptStatus.OK, value, answer);
                }
                this.Write("\n" + error);
            }
        }

        public PromptPointResult GetPoint(string message) => this.GetPoint(new PromptPointOptions(message));

        public PromptPointResult GetPoint(PromptPointOptions options) => this.AskPoint(options.Message, options.AllowNone, options.UseBasePoint ? options.BasePoint : Point3d.Origin);

        public PromptPointResult GetCorner(PromptCornerOptions options) => this.AskPoint(options.Message, options.AllowNone, options.BasePoint);

        /// <summary>
        /// Points are typed "x,y" or "x,y,z"; "@dx,dy[,dz]" is relative to the base point.
        /// </summary>
        private PromptPointResult AskPoint(string message, bool allowNone, Point3d basePoint)
        {
            while (true)
            {
                string answer = this.Ask(message, null);
                if (answer == null)
                {
                    return new PromptPointResult(PromptStatus.Cancel, Point3d.Origin, null);
                }
                answer = answer.Trim();
                if (answer.Length == 0)
                {
                    if (allowNone)
                    {
                        return new PromptPointResult(PromptStatus.None, Point3d.Origin, "");
                    }
                    continue;
                }
                bool relative = answer.StartsWith("@", StringComparison.Ordinal);
                string[] parts = (relative ? answer.Substring(1) : answer).Split(',');
                double[] xyz = new double[3];
                bool ok = parts.Length == 2 || parts.Length == 3;
                for (int i = 0; ok && i < parts.Length; i++)
                {
                    ok = double.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out xyz[i]);
                }
                if (!ok)
                {
                    this.Write("\nPoint or option keyword required.");
                    continue;
                }
                Point3d point = relative
                    ? new Point3d(basePoint.X + xyz[0], basePoint.Y + xyz[1], basePoint.Z + xyz[2])
                    : new Point3d(xyz[0], xyz[1], xyz[2]);
                return new PromptPointResult(PromptStatus.OK, point, answer);
            }
        }

        /// <summary>
        /// Shows the prompt ("message &lt;default&gt;: ") and reads one line; null on cancel.
        /// </summary>
        private string Ask(string message, string defaultText)
        {
            string prompt = message ?? "";
            if (defaultText != null)
            {
                prompt = prompt.TrimEnd(' ', ':') + " <" + defaultText + ">: ";
            }
            this.Write(prompt);
            string answer = Input?.ReadLine();
            if (answer != null && answer.Trim().Equals("*Cancel*", StringComparison.OrdinalIgnoreCase))
            {
                answer = null;
            }
            if (answer == null)
            {
                this.Write("*Cancel*\n");
            }
            else if (EchoInput)
            {
                this.Write(answer + "\n");
            }
            return answer;
        }

        private void Write(string text)
        {
            this.messages.Append(text);
            transcript.Append(text);
            TextWriter writer = Output;
            if (writer != null)
            {
                writer.Write(text);
                writer.Flush();
            }
        }
    }

    public abstract class PromptOptions
    {
        protected PromptOptions(string message)
        {
            this.Message = message;
        }

        public string Message { get; set; }
    }

    public sealed class PromptStringOptions : PromptOptions
    {
        public PromptStringOptions(string message)
            : base(message)
        {
        }

        public bool AllowSpaces { get; set; }
        public string DefaultValue { get; set; }
        public bool UseDefaultValue { get; set; }
    }

    public sealed class PromptIntegerOptions : PromptOptions
    {
        public PromptIntegerOptions(string message)
            : base(message)
        {
        }

        public bool AllowNone { get; set; }
        public bool AllowZero { get; set; } = true;
        public bool AllowNegative { get; set; } = true;
        public bool AllowArbitraryInput { get; set; }
        public int DefaultValue { get; set; }
        public bool UseDefaultValue { get; set; }
        public int LowerLimit { get; set; } = int.MinValue;
        public int UpperLimit { get; set; } = int.MaxValue;
    }

    public class PromptPointOptions : PromptOptions
    {
        public PromptPointOptions(string message)
            : base(message)
        {
        }

        public bool AllowNone { get; set; }
        public bool AllowArbitraryInput { get; set; }
        public bool LimitsChecked { get; set; }
        public bool UseDashedLine { get; set; }
        public bool UseBasePoint { get; set; }
        public Point3d BasePoint { get; set; }
    }

    // Here a kind of point prompt (not so in AutoCAD); the corner's base point is BasePoint.
    public sealed class PromptCornerOptions : PromptPointOptions
    {
        public PromptCornerOptions(string message, Point3d basePoint)
            : base(message)
        {
            this.BasePoint = basePoint;
            this.UseBasePoint = true;
        }
    }

    public class PromptResult
    {
        internal PromptResult(PromptStatus status, string stringResult)
        {
            this.Status = status;
            this.StringResult = stringResult;
        }

        public PromptStatus Status { get; }
        public string StringResult { get; }
    }

    public sealed class PromptIntegerResult : PromptResult
    {
        internal PromptIntegerResult(PromptStatus status, int value, string stringResult)
            : base(status, stringResult)
        {
            this.Value = value;
        }

        public int Value { get; }
    }

    public sealed class PromptPointResult : PromptResult
    {
        internal PromptPointResult(PromptStatus status, Point3d value, string stringResult)
            : base(status, stringResult)
        {
            this.Value = value;
        }

        public Point3d Value { get; }
    }
}
