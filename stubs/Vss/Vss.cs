// Stand-in for the Volume Shadow Copy service of the Windows host (Alphaleonis.Win32.Vss), which
// these Linux machines lack. It holds only what CopyFile.PerformVSSCopy calls. No snapshot is
// made: the live volume stands for it, so SnapshotDeviceObject is the volume given to
// AddToSnapshotSet less its trailing separator. Like VSS, it refuses a caller that is not an
// administrator.
using System;
using System.Collections.Generic;
using System.Security.Principal;

namespace Alphaleonis.Win32.Vss
{
    public enum VssBackupType { Full }

    public class VssSnapshotProperties
    {
        public string SnapshotDeviceObject { get; internal set; }
    }

    public interface IVssImplementation
    {
        IVssBackupComponents CreateVssBackupComponents();
    }

    public interface IVssBackupComponents : IDisposable
    {
        void InitializeForBackup(string bcdXml);
        void SetBackupState(bool selectComponents, bool bootableSystemState, VssBackupType backupType, bool partialFileSupport);
        void GatherWriterMetadata();
        Guid StartSnapshotSet();
        Guid AddToSnapshotSet(string volumeName, Guid providerId);
        void PrepareForBackup();
        void DoSnapshotSet();
        VssSnapshotProperties GetSnapshotProperties(Guid snapshotId);
        void DeleteSnapshotSet(Guid snapshotSetId, bool forceDelete);
    }

    public static class VssUtils
    {
        public static IVssImplementation LoadImplementation()
        {
            return new VssImplementation();
        }
    }

    internal class VssImplementation : IVssImplementation
    {
        public IVssBackupComponents CreateVssBackupComponents()
        {
            return new VssBackupComponents();
        }
    }

    internal class VssBackupComponents : IVssBackupComponents
    {
        private readonly Dictionary<Guid, string> volumes = new Dictionary<Guid, string>();

        public void InitializeForBackup(string bcdXml)
        {
            if (!new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator))
                throw new UnauthorizedAccessException("Zugriff verweigert: Schattenkopien brauchen Administratorrechte.");
        }

        public void SetBackupState(bool selectComponents, bool bootableSystemState, VssBackupType backupType, bool partialFileSupport) { }

        public void GatherWriterMetadata() { }

        public Guid StartSnapshotSet()
        {
            return Guid.NewGuid();
        }

        public Guid AddToSnapshotSet(string volumeName, Guid providerId)
        {
            Guid id = Guid.NewGuid();
            this.volumes[id] = volumeName.TrimEnd('\\', '/');
            return id;
        }

        public void PrepareForBackup() { }

        /// <summary>
        /// Empty here, whereas VSS creates the shadow copies in this call.
        /// </summary>
        public void DoSnapshotSet() { }

        public VssSnapshotProperties GetSnapshotProperties(Guid snapshotId)
        {
            // VSS returns the shadow copy's device path. This returns the live volume name given
            // to AddToSnapshotSet, minus trailing separators.
            return new VssSnapshotProperties { SnapshotDeviceObject = this.volumes[snapshotId] };
        }

        public void DeleteSnapshotSet(Guid snapshotSetId, bool forceDelete)
        {
            // Ignores both arguments and forgets every volume, whereas VSS deletes only the given
            // set.
            this.volumes.Clear();
        }

        public void Dispose() { }
    }
}
