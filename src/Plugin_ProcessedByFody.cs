/// <summary>
/// Holds two internal constant strings with the Fody and ReactiveUI versions.
/// </summary>
internal class Plugin_ProcessedByFody
{
    internal const string FodyVersion = "6.6.4.0";
    internal const string ReactiveUI= "18.4.22.6059";
}
