// Stand-in for the AutoCAD .NET API (not the real library), namespace Autodesk.AutoCAD.ApplicationServices:
// the command line of the stand-in host. Not part of the real API: the host example fills it with a script
// (answers to prompts, one a line) and reads its output; the editor's prompts block on it for their answers.
using System;
using System.IO;
using System.Text;

namespace Autodesk.AutoCAD.ApplicationServices
{
    /// <summary>Where prompts, answers and messages go and where answers come from (stand-in only).</summary>
    public sealed class CommandLine
    {
        /// <summary>The answer that cancels the prompt it answers.</summary>
        public const string Cancel = "*CANCEL*";

        readonly StringBuilder _queued = new StringBuilder();
        bool _atLineStart = true;

        public static CommandLine Current { get; } = new CommandLine();

        /// <summary>Receives every prompt, answer and message.</summary>
        public TextWriter Output { get; set; } = Console.Out;

        /// <summary>The script: one answer or command a line. Null or at its end: no more input.</summary>
        public TextReader Script { get; set; }

        /// <summary>True while text sent by SendStringToExecute waits to be read.</summary>
        public bool HasQueuedInput => _queued.Length > 0;

        internal void Queue(string text) => _queued.Append(text);

        /// <summary>Drops text still queued (a new script run starts).</summary>
        public void ClearQueue() => _queued.Length = 0;

        /// <summary>Next answer or command: queued text first (a space or a newline ends a token unless
        /// <paramref name="allowSpaces"/>; ^C or Esc gives <see cref="Cancel"/>), then the script's next line.
        /// Null when there is no more input.</summary>
        public string Read(bool allowSpaces)
        {
            if (HasQueuedInput) return ReadQueued(allowSpaces);
            var line = Script?.ReadLine();
            return line?.TrimEnd('\r');
        }

        string ReadQueued(bool allowSpaces)
        {
            var c0 = _queued[0];
            if (c0 == '\u0003' || c0 == '\u001b')
            {
                _queued.Remove(0, 1);
                return Cancel;
            }
            int i = 0;
            while (i < _queued.Length)
            {
                var c = _queued[i];
                if (c == '\n' || c == '\r' || c == '\u0003' || c == '\u001b' || (!allowSpaces && c == ' ')) break;
                i++;
            }
            var token = _queued.ToString(0, i);
            // The ending space or newline is the Enter that sends the token; a cancel character stays.
            var end = i < _queued.Length && _queued[i] != '\u0003' && _queued[i] != '\u001b' ? i + 1 : i;
            _queued.Remove(0, end);
            return token;
        }

        /// <summary>Writes message text as it is (a "\n" in it starts a new line).</summary>
        public void Write(string text)
        {
            // A message that starts with a new line while the line is already new does not leave a blank one.
            if (_atLineStart && text != null && text.StartsWith("\n", StringComparison.Ordinal)) text = text.Substring(1);
            if (string.IsNullOrEmpty(text)) return;
            Output.Write(text);
            Output.Flush();
            _atLineStart = text[text.Length - 1] == '\n';
        }

        /// <summary>Starts a prompt on a line of its own.</summary>
        public void WritePrompt(string prompt)
        {
            if (!_atLineStart) Write("\n");
            Write((prompt ?? "").TrimStart('\n', '\r'));
        }

        /// <summary>Echoes an answer after its prompt and ends the line.</summary>
        public void WriteAnswer(string answer) => Write((answer ?? "") + "\n");

        /// <summary>Writes a whole line, starting it on a new line.</summary>
        public void WriteLine(string text)
        {
            if (!_atLineStart) Write("\n");
            Write(text + "\n");
        }
    }
}
