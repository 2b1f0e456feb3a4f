/*
 * Bundles one journal entry's identifiers, status, nullable usage id, error text and raw response
 * into a single record value.
 */
using System;using System.Collections.Generic;using System.Data;using System.Text.Json;using AIVideoStudio.Core.Models;namespace AIVideoStudio.Core.Services;
public sealed record DetailProductionJournalSummary(string JournalId,string ProductFingerprint,string BatchId,string Status,long? UsageId,string Error,string RawResponse);
