namespace msclr
{
    // Native holders of gcroot handles (each wraps one GCHandle as a pointer-sized slot).
    internal struct cb { }
    internal struct cc { }
    internal struct cd { }
}

namespace msclr.interop.details
{
    // The native character buffers of the marshalling helpers: opaque.
    internal struct CharBuffer { }
    internal struct NativeCharBuffer { }
}
