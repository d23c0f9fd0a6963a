/*
 * Checks the two ways an engine from JavascriptEngineHelper runs a named function from script
 * text. CallFunction returns a typed value. CefCallFunction returns the result as a string, and
 * null until JavascriptEngineHelper.Initialize has run.
 */
using Calabash.JavascriptEngine;
using Xunit;

namespace Calabash.JavascriptEngine.Tests
{
    public class ScriptEngineTests
    {
        /// <summary>
        /// The reduce adds 1+2+3+4 to a start of 0, giving the 10 that both tests expect.
        /// </summary>
        const string script = "function sum(){ var a = [1, 2, 3, 4]; return a.reduce(function(x, y){ return x + y; }, 0); }";

        [Fact]
        public void CallFunctionReturnsTheNamedFunctionsValue()
        {
            using (var engine = JavascriptEngineHelper.Create())
            {
                Assert.Equal(10, engine.CallFunction<int>(script, "sum"));
                Assert.Equal("ab", engine.CallFunction<string>("function f(){ return 'a' + 'b'; }", "f"));
            }
        }

        [Fact]
        public void CefCallFunctionAnswersOnlyAfterInitialize()
        {
            using (var engine = JavascriptEngineHelper.Create())
            {
                // The null result depends on Initialize not having run earlier in this test
                // process.
                Assert.Null(engine.CefCallFunction(script, "sum"));
                JavascriptEngineHelper.Initialize();
                Assert.Equal("10", engine.CefCallFunction(script, "sum"));
                Assert.Equal("6", engine.CefCallFunction("function g(){ return 2 * 3; }", "g"));
            }
        }
    }
}
