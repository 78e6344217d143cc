// Lets tests/IxneVexMail.Tests reach the internal engine classes (the transport, codecs and logs are internal).
// The project sets GenerateAssemblyInfo to false, so the attribute is written here instead of as an MSBuild item.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("IxneVexMail.Tests")]
