// Stand-in for the Windows Script Control (COM class MSScriptControl.ScriptControl), which Linux
// lacks. It hands the script on to the Jint JavaScript interpreter.
using Jint;

namespace MSScriptControl
{
    public class ScriptControl
    {
        private readonly Engine engine = new Engine();

        public bool UseSafeSubset { get; set; }

        public string Language { get; set; }

        public void AddCode(string code)
        {
            engine.Execute(code);
        }

        public object Eval(string expression)
        {
            return engine.Evaluate(expression).ToObject();
        }
    }
}
