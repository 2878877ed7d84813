// Part of the stand-in for the Rhino host (RhinoCommon): object and option prompts. A running
// command script answers with its next words (object ids or names, option names); without words
// the already selected objects are taken.
using Rhino.Commands;
using Rhino.DocObjects;

namespace Rhino.Input.Custom
{
    public abstract class GetBaseClass
    {
        private readonly List<CommandLineOption> _options = new();
        private bool _acceptNothing;
        private GetResult _result = GetResult.NoResult;
        private CommandLineOption? _option;

        protected string Prompt { get; private set; } = "";

        public void SetCommandPrompt(string prompt) => Prompt = prompt ?? "";

        public void AcceptNothing(bool enable) => _acceptNothing = enable;
        protected bool NothingAccepted => _acceptNothing;

        /// <summary>Adds an option; returns its index (1-based, as on Rhino's command line).</summary>
        public int AddOption(string englishOption)
        {
            var option = new CommandLineOption(_options.Count + 1, englishOption);
            _options.Add(option);
            return option.Index;
        }

        public CommandLineOption? Option() => _option;
        public int OptionIndex() => _option?.Index ?? -1;

        public Commands.Result CommandResult() => _result switch
        {
            GetResult.Cancel => Commands.Result.Cancel,
            GetResult.Nothing => Commands.Result.Nothing,
            GetResult.NoResult => Commands.Result.Failure,
            _ => Commands.Result.Success,
        };

        protected GetResult Finish(GetResult result) => _result = result;

        /// <summary>When the script's next word names an option, takes it.</summary>
        protected bool TryTakeOption()
        {
            var word = Custom.OptionWords.Peek();
            if (word == null) return false;
            var option = _options.FirstOrDefault(o => string.Equals(o.EnglishName, word.TrimStart('_'), StringComparison.OrdinalIgnoreCase));
            if (option == null) return false;
            ScriptTokens.Next();
            RhinoApp.WriteLine($"{Prompt}: {option.EnglishName}");
            _option = option;
            return true;
        }

        protected bool HasOptions => _options.Count > 0;
    }

    internal static class OptionWords
    {
        internal static string? Peek() => Input.Prompt.Peek();
    }

    public sealed class CommandLineOption
    {
        internal CommandLineOption(int index, string englishName) { Index = index; EnglishName = englishName; }
        public int Index { get; }
        public string EnglishName { get; }
    }

    public class GetOption : GetBaseClass
    {
        public GetResult Get()
        {
            if (TryTakeOption()) return Finish(GetResult.Option);
            var word = Input.Prompt.Ask(Prompt, null);
            if (word == null) return Finish(NothingAccepted ? GetResult.Nothing : GetResult.Cancel);
            RhinoApp.WriteLine($"Unknown option: {word}");
            return Finish(GetResult.Cancel);
        }
    }

    public class GetObject : GetBaseClass
    {
        private readonly List<ObjRef> _picked = new();
        private bool _clearObjectsOnEntry = true;
        private bool _unselectObjectsOnExit = true;

        public ObjectType GeometryFilter { get; set; } = ObjectType.AnyObject;
        public bool GroupSelect { get; set; }
        public bool SubObjectSelect { get; set; } = true;
        public bool DeselectAllBeforePostSelect { get; set; } = true;

        /// <summary>Whether the objects picked by an earlier Get of this getter are dropped when a new Get starts.</summary>
        public void EnableClearObjectsOnEntry(bool enable) => _clearObjectsOnEntry = enable;
        public void EnableUnselectObjectsOnExit(bool enable) => _unselectObjectsOnExit = enable;

        public int ObjectCount => _picked.Count;
        public ObjRef Object(int index) => _picked[index];

        public GetResult Get() => GetMultiple(1, 1);

        /// <summary>
        /// Picks objects: the already selected objects that pass the filter, else the script's next words
        /// (object ids or names) until a word names no object. maximumNumber 0 means no upper limit.
        /// </summary>
        public GetResult GetMultiple(int minimumNumber, int maximumNumber)
        {
            if (_clearObjectsOnEntry) _picked.Clear();
            var doc = RhinoDoc.ActiveDoc;
            if (TryTakeOption()) return Finish(GetResult.Option);

            var preselected = doc.Objects.GetSelectedObjects(false, false).Where(Accepts).ToList();
            var fromScript = new List<RhinoObject>();
            if (preselected.Count == 0 || ScriptTokens.IsScripted && Input.Prompt.Peek() != null)
            {
                while (maximumNumber <= 0 || fromScript.Count < maximumNumber)
                {
                    var word = Input.Prompt.Peek();
                    if (word == null) break;
                    var obj = Resolve(doc, word);
                    if (obj == null)
                    {
                        if (string.Equals(word.TrimStart('_'), "Enter", StringComparison.OrdinalIgnoreCase)) ScriptTokens.Next();
                        break;
                    }
                    ScriptTokens.Next();
                    if (!fromScript.Contains(obj)) fromScript.Add(obj);
                }
            }

            var chosen = fromScript.Count > 0 ? fromScript : preselected;
            if (maximumNumber > 0 && chosen.Count > maximumNumber) chosen = chosen.Take(maximumNumber).ToList();
            RhinoApp.WriteLine($"{Prompt}: {chosen.Count} object(s)");

            if (chosen.Count == 0 || chosen.Count < minimumNumber)
                return Finish(chosen.Count == 0 && NothingAccepted ? GetResult.Nothing : GetResult.Cancel);

            foreach (var o in chosen) if (!_picked.Any(p => p.ObjectId == o.Id)) _picked.Add(new ObjRef(o));
            // Objects picked by the script stay selected when the caller asked to keep its picks selected.
            if (!_unselectObjectsOnExit)
            {
                foreach (var o in chosen) if (o.IsSelected(false) == 0) o.Select(true);
            }
            return Finish(GetResult.Object);
        }

        // As in Rhino, the surface and polysurface filters also take extrusions.
        private bool Accepts(RhinoObject obj) => (obj.ObjectType & GeometryFilter) != 0
            || obj.ObjectType == ObjectType.Extrusion && (GeometryFilter & (ObjectType.Surface | ObjectType.Brep | ObjectType.PolysrfFilter)) != 0;

        private RhinoObject? Resolve(RhinoDoc doc, string word)
        {
            RhinoObject? obj = Guid.TryParse(word, out var id)
                ? doc.Objects.FindId(id)
                : doc.Objects.FirstOrDefault(o => string.Equals(o.Name, word, StringComparison.Ordinal));
            return obj != null && Accepts(obj) ? obj : null;
        }
    }
}
