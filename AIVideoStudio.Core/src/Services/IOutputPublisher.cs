/*
 * Publishes a finished video file under a given title.
 */
using System.IO.Compression;
using System.Text.Json;

namespace AIVideoStudio.Core.Services;

public interface IOutputPublisher
{
    void Publish(string videoPath, string title);
}
