namespace AIVideoStudio.Core.Models;

/// <summary>Video service mode of a job; the settings page stores Cloud as index 0 and Local as 1.</summary>
public enum ServiceMode
{
    Cloud,
    Local,
    Professional,
}
