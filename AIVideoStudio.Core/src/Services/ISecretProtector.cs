/*
 * Converts a secret to a protected string and back again.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AIVideoStudio.Core.Services;

public interface ISecretProtector
{
    string Protect(string plain);

    string Unprotect(string protectedBase64);
}
