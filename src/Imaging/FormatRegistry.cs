using System;
using System.Collections.Generic;
using System.Linq;

namespace Imaging
{
    /// <summary>One instance of every format handler of the program, and those made from definition data.</summary>
    public static class FormatRegistry
    {
        private static readonly List<FormatHandler> handlers = typeof(FormatHandler).Assembly.GetTypes()
            .Where(t => t.IsSubclassOf(typeof(FormatHandler)) && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null)
            .Select(t => (FormatHandler)Activator.CreateInstance(t))
            .ToList();

        public static IEnumerable<FormatHandler> Handlers() => handlers;

        /// <summary>Adds the handler of the signatures that the definition data describes.</summary>
        public static void RegisterHandler(byte[] data)
        {
            handlers.Add(new FileFormats.XmlSignatureFormat(data));
        }
    }
}
