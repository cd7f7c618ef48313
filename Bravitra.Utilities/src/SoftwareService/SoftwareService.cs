/*
 * Registry holding one service object per type key.
 */
using System;
using System.Collections.Generic;

namespace Bravitra.Utilities.SoftwareService
{
    public class SoftwareService
    {

        /// <summary>
        /// The key is the compile-time T, so a later registration replaces an earlier one.
        /// </summary>
        public void RegisterService<T>(T service)
        {
            _services[typeof(T)] = service!;
        }
        /// <summary>
        /// Exact-type lookup; returns default when nothing is registered under T.
        /// </summary>
        public T? GetService<T>()
        {
            if (_services.TryGetValue(typeof(T), out var svc))
                return (T)svc;
            return default;
        }
        private readonly Dictionary<Type, object> _services = new();
        public const string VERSION = "0.1.4";
    }
}
