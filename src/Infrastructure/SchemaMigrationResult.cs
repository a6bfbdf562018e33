/*
 * Carries, for one named model, whether changes were found, up and down script texts and EF Core
 * migration operations, with arrays defaulting to empty.
 */
namespace GarsaTec.Infrastructure;

using System;
using Microsoft.EntityFrameworkCore.Migrations.Operations;

public class SchemaMigrationResult
{
    public string ModelName { get; set; }
    public bool HasChanges { get; set; }
    public string[] UpScripts { get; set; } = Array.Empty<string>();
    public string[] DownScripts { get; set; } = Array.Empty<string>();
    public MigrationOperation[] Operations { get; set; } = Array.Empty<MigrationOperation>();
}
