/*
 * These tests check Json.Write's text exactly: compact output with no whitespace, pretty output
 * with two-space indents and CRLF breaks, string escaping, and number formatting that ignores the
 * current culture.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using Xunit;

namespace CytaLin {
    public class JsonTests {
        [Fact]
        public void CompactAndPrettyLayout() {
            var d = new Dictionary<string, object> {
                { "a", new List<object> { 1, 2 } }, { "e", new Dictionary<string, object>() }, { "l", new object[0] } };
            Assert.Equal("{\"a\":[1,2],\"e\":{},\"l\":[]}", Json.Write(d, false));
            // Empty objects and arrays stay as {} and [] on one line even when pretty, and both a
            // List<object> and an object[] are expected to become JSON arrays.
            Assert.Equal("{\r\n  \"a\": [\r\n    1,\r\n    2\r\n  ],\r\n  \"e\": {},\r\n  \"l\": []\r\n}",
                         Json.Write(d, true));
        }

        [Fact]
        public void EscapesStrings() {
            Assert.Equal("\"q\\\" b\\\\ \\n\\r\\t \\u0001 \\u00e9\"",
                         Json.Write("q\" b\\ \n\r\t \u0001 \u00e9", false));
        }

        [Fact]
        public void WritesScalars() {
            var old = Thread.CurrentThread.CurrentCulture;
            // de-DE writes 15.9 as 15,9, so a number formatted with the current culture would fail
            // here.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try {
                // 2.0 is expected as 2 and 0.12345 as 0.123, while the float 1.5f and the uint
                // 4000000000 are expected as quoted strings, not numbers.
                Assert.Equal("[15.9,2,0.123,7,17179869184,null,true,false,\"1.5\",\"4000000000\"]",
                             Json.Write(new object[] {
                                 15.9, 2.0, 0.12345, 7, 17179869184L, null, true, false, 1.5f, 4000000000u }, false));
            } finally {
                Thread.CurrentThread.CurrentCulture = old;
            }
        }
    }
}
