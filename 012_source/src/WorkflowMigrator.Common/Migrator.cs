/*
 * Abstract base for migrators that keeps the settings given at construction and leaves uploading
 * one migration item to a target context to subclasses.
 */
using HarePoint.WorkflowMigrator.Common.ClaimsAuth;

namespace HarePoint.WorkflowManagement
{
    public abstract class Migrator
    {
        public MigratorSettings Settings { get; private set; }

        public Migrator(MigratorSettings settings)
        {
            Settings = settings;
        }

        public abstract void Upload(ClientContextEx targetClientContext, MigrationItem item);
    }
}
