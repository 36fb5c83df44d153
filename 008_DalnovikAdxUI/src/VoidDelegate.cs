namespace Dalnovik.Adx.UI
{
    /// <summary>
    /// A method without arguments or result, as handed to a Dispatcher.
    /// </summary>
    public delegate void VoidDelegate();
}
