namespace WelteNia.UI
{
    /// <summary>Severity levels for the shared toast/badge palette.</summary>
    public enum Severity { Info, Success, Warning, Danger }
}
