using System;
using System.Collections.Generic;
namespace BrasaVel
{
    public static class Links
    {
        public static readonly HashSet<string> ProxyProtocols = new HashSet<string>();
        public static ParseResult ParseText(string text, int depth = 0) { throw new NotImplementedException(); }
        public static string Sha(string s) { throw new NotImplementedException(); }
        public static string B64Decode(string s) { throw new NotImplementedException(); }
    }
}
