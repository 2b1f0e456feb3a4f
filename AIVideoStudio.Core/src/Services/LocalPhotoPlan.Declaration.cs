namespace AIVideoStudio.Core.Services;

public static partial class LocalPhotoPlan
{
}
