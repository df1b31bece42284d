// Stand-in for the AutoCAD .NET API (AcMgd/AcDbMgd/AcCoreMgd), for running the plug-in without
// AutoCAD: plain, in memory, no rendering. This file: the editor (command line), its prompts and
// their results (Autodesk.AutoCAD.EditorInput).
using System;
using System.Globalization;
using System.IO;
using System.Text;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus
    {
        Cancel = -5002,
        OK = 5100,
    }

    /// <summary>
    /// The command line of one document. Messages go to Output and are kept in Transcript (of all
    /// editors). Prompts read their answers, one line each, from Input; the end of Input cancels
    /// the prompt.
    /// </summary>
    public sealed class Editor
    {
        private static readonly StringBuilder transcript = new StringBuilder();

        internal Editor()
        {
        }

        /// <summary>
        /// Where prompts read their answers; set by the host.
        /// </summary>
        public static TextReader Input { get; set; }

        /// <summary>
        /// Where messages and prompts are written; Console.Out unless the host sets it (null: nowhere).
        /// </summary>
        public static TextWriter Output { get; set; } = Console.Out;

        /// <summary>
        /// Everything every editor wrote (messages, prompts and echoed answers).
        /// </summary>
        public static string Transcript => transcript.ToString();

        public static void ClearTranscript()
        {
            transcript.Clear();
        }

        // The plug-in passes no format parameters.
        public void WriteMessage(string message, params object[] parameter)
        {
            this.Write(message);
        }

        // Nothing is drawn.
        public void Regen()
        {
        }

        // The plug-in's string prompt has a default and takes one word (AllowSpaces false).
        public PromptResult GetString(PromptStringOptions options)
        {
            string answer = this.Ask(options.Message, options.DefaultValue)?.Trim();
            if (answer == null)
            {
                return new PromptResult(PromptStatus.Cancel, null);
            }
            return new PromptResult(PromptStatus.OK, answer.Length == 0 ? options.DefaultValue : answer.Split(' ')[0]);
        }

        // The plug-in's integer prompt has a default and takes 0 up to UpperLimit (AllowNegative false).
        public PromptIntegerResult GetInteger(PromptIntegerOptions options)
        {
            while (true)
            {
                string answer = this.Ask(options.Message, options.DefaultValue.ToString(CultureInfo.InvariantCulture))?.Trim();
                if (answer == null)
                {
                    return new PromptIntegerResult(PromptStatus.Cancel, 0);
                }
                if (answer.Length == 0)
                {
                    return new PromptIntegerResult(PromptStatus.OK, options.DefaultValue);
                }
                if (int.TryParse(answer, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) && value >= 0 && value <= options.UpperLimit)
                {
                    return new PromptIntegerResult(PromptStatus.OK, value);
                }
                this.Write("\nRequires an integer between 0 and " + options.UpperLimit + ".");
            }
        }

        /// <summary>
        /// Points are typed "x,y" or "x,y,z".
        /// </summary>
        public PromptPointResult GetPoint(string message)
        {
            while (true)
            {
                string answer = this.Ask(message, null);
                if (answer == null)
                {
                    return new PromptPointResult(PromptStatus.Cancel, new Point3d(0, 0, 0));
                }
                string[] parts = answer.Split(',');
                double[] xyz = new double[3];
                bool ok = parts.Length == 2 || parts.Length == 3;
                for (int i = 0; ok && i < parts.Length; i++)
                {
                    ok = double.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out xyz[i]);
                }
                if (ok)
                {
                    return new PromptPointResult(PromptStatus.OK, new Point3d(xyz[0], xyz[1], xyz[2]));
                }
                this.Write("\nPoint or option keyword required.");
            }
        }

        public PromptPointResult GetPoint(PromptPointOptions options) => this.GetPoint(options.Message);

        // A corner is typed as a point, not relative to the base point.
        public PromptPointResult GetCorner(PromptCornerOptions options) => this.GetPoint(options.Message);

        /// <summary>
        /// Shows the prompt ("message &lt;default&gt;: ") and reads one line; null on cancel.
        /// </summary>
        private string Ask(string message, string defaultText)
        {
            this.Write(defaultText == null ? message : message.TrimEnd(' ', ':') + " <" + defaultText + ">: ");
            string answer = Input.ReadLine();
            this.Write(answer == null ? "*Cancel*\n" : answer + "\n");
            return answer;
        }

        private void Write(string text)
        {
            transcript.Append(text);
            Output?.Write(text);
        }
    }

    public abstract class PromptOptions
    {
        protected PromptOptions(string message)
        {
            this.Message = message;
        }

        public string Message { get; }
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

        public bool AllowNegative { get; set; }
        public bool AllowArbitraryInput { get; set; }
        public int DefaultValue { get; set; }
        public bool UseDefaultValue { get; set; }
        public int UpperLimit { get; set; }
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
    }

    // Here a kind of point prompt (not so in AutoCAD).
    public sealed class PromptCornerOptions : PromptPointOptions
    {
        public PromptCornerOptions(string message, Point3d basePoint)
            : base(message)
        {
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
        internal PromptIntegerResult(PromptStatus status, int value)
            : base(status, null)
        {
            this.Value = value;
        }

        public int Value { get; }
    }

    public sealed class PromptPointResult : PromptResult
    {
        internal PromptPointResult(PromptStatus status, Point3d value)
            : base(status, null)
        {
            this.Value = value;
        }

        public Point3d Value { get; }
    }
}
