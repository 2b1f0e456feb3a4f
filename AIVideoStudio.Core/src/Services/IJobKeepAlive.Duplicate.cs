/*
 * Turns job keep-alive on or off and tags it with a description.
 */
namespace AIVideoStudio.Core.Services;

public interface IJobKeepAlive
{
    void SetActive(bool active, string description);
}
