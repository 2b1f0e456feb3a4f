// Stands in for macOS ObjCRuntime (the .NET for macOS bridge): NativeHandle, the native object
// pointer that NSObject.Handle returns and that Avalonia's PlatformHandle takes as an IntPtr.
namespace ObjCRuntime;

public readonly record struct NativeHandle(IntPtr Handle)
{
    public static readonly NativeHandle Zero = new(IntPtr.Zero);
    public static implicit operator IntPtr(NativeHandle value) => value.Handle;
    public static implicit operator NativeHandle(IntPtr value) => new(value);
}
