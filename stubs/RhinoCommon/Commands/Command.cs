// Part of the stand-in for the Rhino host (RhinoCommon): commands run from the command line.
namespace Rhino.Commands
{
    public enum Result
    {
        Success = 0,
        Cancel = 1,
        Nothing = 2,
        Failure = 3,
        UnknownCommand = 4,
    }

    public enum RunMode
    {
        Interactive = 0,
        Scripted = 1,
    }

    [Flags]
    public enum Style
    {
        None = 0,
        Hidden = 1,
        ScriptRunner = 2,
        Transparent = 4,
        DoNotRepeat = 8,
        NotUndoable = 16,
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CommandStyleAttribute : Attribute
    {
        public CommandStyleAttribute(Style styles) { Styles = styles; }
        public Style Styles { get; }
    }

    public abstract class Command
    {
        private static readonly object Gate = new();
        private static readonly List<Command> Registered = new();

        /// <summary>Rhino creates every command once; a created command is known to the command line by its EnglishName.</summary>
        protected Command()
        {
            lock (Gate) Registered.Add(this);
        }

        public abstract string EnglishName { get; }

        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

        internal Result Run(RhinoDoc doc, RunMode mode) => RunCommand(doc, mode);

        /// <summary>The created command with this English name (the most recently created one wins).</summary>
        internal static Command? Find(string englishName)
        {
            lock (Gate)
            {
                for (var i = Registered.Count - 1; i >= 0; i--)
                {
                    if (string.Equals(Registered[i].EnglishName, englishName, StringComparison.OrdinalIgnoreCase)) return Registered[i];
                }
            }
            return null;
        }

        internal static Command[] All()
        {
            lock (Gate) return Registered.ToArray();
        }
    }
}
