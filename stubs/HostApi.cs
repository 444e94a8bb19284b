// Stand-in for the CAD host's add-in API (Autodesk.Revit.UI, .UI.Events, .DB, .ApplicationServices):
// a plain replacement with only the members that the add-in, the example and the tests call. The
// real host is a whole desktop program and is not rebuilt here.
using System;
using System.Collections.Generic;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI
{
    public enum Result { Succeeded, Failed, Cancelled }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public class RevitCommandId
    {
        public string Name { get; private set; }

        /// <summary>
        /// Any name gives a new id in this stub, unlike Revit, which returns null for a command
        /// name it does not know.
        /// </summary>
        public static RevitCommandId LookupCommandId(string name)
        {
            return new RevitCommandId { Name = name };
        }
    }

    public class AddInCommandBinding
    {
        public event EventHandler<ExecutedEventArgs> Executed;
        public event EventHandler<CanExecuteEventArgs> CanExecute;

        internal bool RaiseCanExecute(object sender)
        {
            var args = new CanExecuteEventArgs();
            CanExecute?.Invoke(sender, args);
            return args.CanExecute;
        }
    }

    /// <summary>The host as the add-in sees it at start-up: it keeps the command bindings.</summary>
    public class UIControlledApplication
    {
        internal readonly Dictionary<string, AddInCommandBinding> Bindings = new Dictionary<string, AddInCommandBinding>();

        public ControlledApplication ControlledApplication { get; } = new ControlledApplication();

        public AddInCommandBinding CreateAddInCommandBinding(RevitCommandId commandId)
        {
            var binding = new AddInCommandBinding();
            Bindings[commandId.Name] = binding;
            return binding;
        }
    }

    /// <summary>The running host, with the bindings that were made at start-up.</summary>
    public class UIApplication
    {
        private readonly UIControlledApplication controlled;

        public UIApplication(UIControlledApplication controlled)
        {
            this.controlled = controlled;
        }

        public UIDocument ActiveUIDocument { get; set; }
        public Application Application { get; set; } = new Application();
        /// <summary>
        /// Fixed at 1600 by 1000 in this stub, unlike Revit, which reports the extents of its
        /// actual main window.
        /// </summary>
        public Rectangle MainWindowExtents { get; set; } = new Rectangle(0, 0, 1600, 1000);

        public bool CanPostCommand(RevitCommandId commandId)
        {
            return controlled.Bindings.TryGetValue(commandId.Name, out AddInCommandBinding binding) && binding.RaiseCanExecute(this);
        }
    }

    public class UIDocument
    {
        public Document Document { get; set; }
    }

    public enum ContextualHelpType { ContextId, Url }

    public class ContextualHelp
    {
        private readonly ContextualHelpType type;
        private readonly string value;

        public ContextualHelp(ContextualHelpType type, string value)
        {
            this.type = type;
            this.value = value;
        }

        public void Launch()
        {
            // Only prints the help target in this stub, where Revit opens the help.
            Console.WriteLine("Help opened for {0} {1}", type, value);
        }
    }
}

namespace Autodesk.Revit.UI.Events
{
    public class ExecutedEventArgs : EventArgs
    {
    }

    public class CanExecuteEventArgs : EventArgs
    {
        public bool CanExecute { get; set; }
    }
}

namespace Autodesk.Revit.DB
{
    public class Document
    {
        public bool IsModelInCloud { get; set; }
    }

    public class Rectangle
    {
        public Rectangle(int left, int top, int right, int bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        public int Left { get; }
        public int Top { get; }
        public int Right { get; }
        public int Bottom { get; }
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    public enum LanguageType
    {
        Unknown, English_USA, German, Spanish, French, Italian, Dutch, Chinese_Simplified, Chinese_Traditional,
        Japanese, Korean, Russian, Czech, Polish, Hungarian, Brazilian_Portuguese
    }

    public class ControlledApplication
    {
    }

    public class Application
    {
        /// <summary>
        /// Fixed at "2027" in this stub, unlike Revit, which gives the version of the running
        /// program.
        /// </summary>
        public string VersionNumber { get; set; } = "2027";
        public LanguageType Language { get; set; } = LanguageType.English_USA;

        /// <summary>The journal of this stand-in is standard error.</summary>
        public void WriteJournalComment(string comment, bool timeStamp)
        {
            Console.Error.WriteLine(timeStamp ? DateTime.Now.ToString("s") + " " + comment : comment);
        }
    }
}
