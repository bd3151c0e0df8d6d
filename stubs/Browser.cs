// Stand-in for the embedded browser that runs the scene graph: it records every call, in order,
// answers a query or sync call with what its caller set for that function name (null when none),
// and is ready when its caller says so. It renders nothing.
using System.Collections.Generic;

namespace Selmevex.Core.Framework.Toolkits
{
    public interface IBrowserRenderer
    {
        void Javascript(string function, params object[] args);
        object JavascriptQuery(string function, params object[] args);
        object JavascriptSync(string function, params object[] args);
        void FocusRenderer();
        bool BrowserIsReady();
    }

    public class BrowserCall
    {
        public string Function { get; set; }
        public object[] Args { get; set; }
    }

    public class RecordingBrowser : IBrowserRenderer
    {
        public List<BrowserCall> Calls { get; } = new List<BrowserCall>();
        public Dictionary<string, object> Answers { get; } = new Dictionary<string, object>();
        public bool Ready { get; set; }

        public void Javascript(string function, params object[] args)
        {
            this.Calls.Add(new BrowserCall() { Function = function, Args = args });
        }

        public object JavascriptQuery(string function, params object[] args)
        {
            this.Javascript(function, args);
            object answer;
            return this.Answers.TryGetValue(function, out answer) ? answer : null;
        }

        public object JavascriptSync(string function, params object[] args)
        {
            return this.JavascriptQuery(function, args);
        }

        public void FocusRenderer()
        {
            this.Javascript("FocusRenderer");
        }

        public bool BrowserIsReady()
        {
            return this.Ready;
        }
    }
}
