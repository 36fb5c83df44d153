namespace Dalnovik.DatabaseInstaller
{
    ///	<summary>Defines events that can be fired during the installation process</summary>
    public delegate void ProgressChanged(string scriptName, double progressRatio);
}
