/*
 * Declares two internal attributes: an empty marker, and a module-only one, allowed once and not
 * inherited, whose constructor stores an integer Version.
 */
namespace Microsoft.CodeAnalysis {
    internal sealed class EmbeddedAttribute : System.Attribute { }
}

namespace System.Runtime.CompilerServices {
    [System.AttributeUsage(
        System.AttributeTargets.Module,
        AllowMultiple = false,
        Inherited = false)]
    internal sealed class RefSafetyRulesAttribute : System.Attribute {
        public readonly int Version;

        public RefSafetyRulesAttribute(int version) {
            Version = version;
        }
    }
}
