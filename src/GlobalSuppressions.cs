using System.Diagnostics.CodeAnalysis;

[assembly: SuppressMessage("Microsoft.Design", "CA1020:AvoidNamespacesWithFewTypes", Scope="namespace", Target="torneTec.Regfree.Utilities")]
[assembly: SuppressMessage("Microsoft.Design", "CA1021:AvoidOutParameters", Scope="member", Target="torneTec.Regfree.Utilities.XmlAssemblyConverter.#TryToAssembly(System.String,System.String&)")]
[assembly: SuppressMessage("Microsoft.Globalization", "CA1303:Do not pass literals as localized parameters", MessageId="System.ArgumentOutOfRangeException.#ctor(System.String,System.String)", Scope="member", Target="torneTec.Regfree.Utilities.XmlAssemblyConverter.#ToAssembly(System.String)")]
[assembly: SuppressMessage("Microsoft.Design", "CA2201:DoNotRaiseReservedExceptionTypes", Justification="MSBuild task is allowed to throw on execution.", Scope="member", Target="torneTec.Regfree.Tasks.ManifestCollectTask.#Execute()", MessageId="torneTec.RegFree.Tasks.UnknownConfigurationException.#ctor(System.Tuple`3<System.String,System.String,System.String>)")]
