// Part of the stand-in for the Rhino host (RhinoCommon). NOT a Rhino API: the host side of the stand-in,
// for the example host and the tests, doing what Rhino itself does around a plug-in (start the UI thread
// and Eto, open a document, create commands, load and unload plug-ins, raise Idle, show panels, run
// command scripts).
using System.Reflection;
using Rhino.Commands;
using Rhino.PlugIns;

namespace Rhino.Runtime
{
    public static class HostStandIn
    {
        private static readonly object Gate = new();
        private static bool _started;

        /// <summary>
        /// Starts the UI thread (with its SynchronizationContext) and the headless Eto platform.
        /// Also allows System.Drawing on Linux (libgdiplus), which view captures and panel icons need.
        /// </summary>
        public static void Start()
        {
            lock (Gate)
            {
                if (_started) return;
                _started = true;
            }
            AppContext.SetSwitch("System.Drawing.EnableUnixSupport", true);
            UiThread.EnsureStarted();
            Invoke(() =>
            {
                if (Eto.Platform.Instance == null) Eto.Platform.Initialize(new Eto.Headless.HeadlessPlatform());
            });
        }

        /// <summary>Runs the action on the UI thread and waits for it (exceptions come back to the caller).</summary>
        public static void Invoke(Action action) => UiThread.Invoke<object?>(() => { action(); return null; });

        /// <summary>Runs the function on the UI thread and returns its result.</summary>
        public static T Invoke<T>(Func<T> func) => UiThread.Invoke(func);

        /// <summary>A new empty document becomes the active one (NewDocument, ActiveDocumentChanged).</summary>
        public static RhinoDoc NewDocument() => Invoke(() =>
        {
            var doc = RhinoDoc.CreateNew();
            RhinoDoc.ActiveDoc = doc;
            return doc;
        });

        /// <summary>
        /// Opens a file into the active document the way Rhino reads one: BeginOpenDocument, then
        /// <paramref name="read"/> adds the file's content (layers, objects, strings...), then EndOpenDocument.
        /// </summary>
        public static RhinoDoc OpenDocument(string fileName, Action<RhinoDoc> read) => Invoke(() =>
        {
            var doc = RhinoDoc.ActiveDoc;
            doc.RaiseBeginOpen(fileName);
            read(doc);
            doc.RaiseEndOpen(fileName);
            return doc;
        });

        /// <summary>Saves the document the way Rhino writes one: BeginSaveDocument, then EndSaveDocument.</summary>
        public static void SaveDocument(RhinoDoc doc, string fileName) => Invoke(() =>
        {
            doc.RaiseBeginSave(fileName);
            doc.RaiseEndSave(fileName);
        });

        /// <summary>Closes the document (CloseDocument); a closed active document is replaced by a new one.</summary>
        public static void CloseDocument(RhinoDoc doc) => Invoke(() =>
        {
            doc.RaiseClose();
            RhinoDoc.ClearActive(doc);
        });

        /// <summary>Creates every public Command class of the assembly, as Rhino does when it loads a plug-in.</summary>
        public static IReadOnlyList<Command> CreateCommands(Assembly assembly) => Invoke(() =>
        {
            var created = new List<Command>();
            foreach (var type in assembly.GetTypes())
            {
                if (!type.IsClass || type.IsAbstract || !type.IsPublic && !type.IsNestedPublic) continue;
                if (!typeof(Command).IsAssignableFrom(type) || type.GetConstructor(Type.EmptyTypes) == null) continue;
                created.Add((Command)Activator.CreateInstance(type)!);
            }
            return (IReadOnlyList<Command>)created;
        });

        /// <summary>Loads the plug-in: calls its OnLoad on the UI thread.</summary>
        public static LoadReturnCode LoadPlugIn(PlugIn plugIn, out string errorMessage)
        {
            var (rc, message) = Invoke(() =>
            {
                var msg = "";
                var code = plugIn.Load(ref msg);
                return (code, msg);
            });
            errorMessage = message;
            return rc;
        }

        /// <summary>Unloads the plug-in: closes its panels (UnLoad), then calls its OnShutdown on the UI thread.</summary>
        public static void UnloadPlugIn(PlugIn plugIn)
        {
            foreach (var id in Rhino.UI.Panels.RegisteredPanelsOf(plugIn)) Rhino.UI.Panels.ClosePanel(id);
            Invoke(plugIn.Shutdown);
        }

        /// <summary>Raises RhinoApp.Idle once on the UI thread (the UI thread also raises it whenever it has nothing to do).</summary>
        public static void RaiseIdle() => Invoke(RhinoApp.RaiseIdle);

        /// <summary>Shows a registered panel (creating it on first use) and waits until it is shown.</summary>
        public static void OpenPanel(Guid panelId) => Invoke(() => Rhino.UI.Panels.OpenPanel(panelId));

        /// <summary>Hides a panel (UnLoad).</summary>
        public static void ClosePanel(Guid panelId) => Invoke(() => Rhino.UI.Panels.ClosePanel(panelId));

        /// <summary>Runs a command script on the UI thread, e.g. "MironoSetPlotSeed 42" (see RhinoApp.RunScript).</summary>
        public static bool RunScript(string script, bool echo = true) => Invoke(() => RhinoApp.RunScript(script, echo));

        /// <summary>
        /// Closes the application as Rhino does: RhinoApp.Closing, then each plug-in unloads, then the UI thread ends.
        /// </summary>
        public static void Exit(params PlugIn[] plugIns)
        {
            Invoke(RhinoApp.RaiseClosing);
            foreach (var p in plugIns) UnloadPlugIn(p);
            UiThread.Stop();
            UiThread.Join(TimeSpan.FromSeconds(10));
            lock (Gate) _started = false;
        }
    }
}
