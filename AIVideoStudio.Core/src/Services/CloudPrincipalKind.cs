/*
 * Tells a cloud account principal apart from a subaccount.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AIVideoStudio.Core.Services;

public enum CloudPrincipalKind
{
    Account,
    Subaccount
}
