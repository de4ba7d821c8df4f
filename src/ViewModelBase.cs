using System;

/// <summary>
/// Base of panel view models; panels dispose the old view model when they bind a new one.
/// </summary>
public abstract class ViewModelBase : IDisposable
{
    public virtual void Dispose() => GC.SuppressFinalize(this);
}
