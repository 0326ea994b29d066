namespace ATL
{
    // ATL classes of the native half, used only through pointers: opaque.
    internal struct CAtlReleaseManagedClassFactories { }
    internal struct CComCriticalSection { }
    internal struct CComVariant { }
    internal struct HandleRef { }
    internal struct HandleRefPair { }
    internal struct RefHandleBase { }
    internal struct ReleasableHandle { }
    internal struct ReleasableHandleBase { }
}
