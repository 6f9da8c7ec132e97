using System.Runtime.CompilerServices;

// The tests reach a few internal settings (such as the token lifetime of DefaultSecurityProvider).
[assembly: InternalsVisibleTo("QuaveRen.Tests")]
