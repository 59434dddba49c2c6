/*
 * Serializable set of one user's access rights. A new instance starts with no camera hashes and
 * with archive playback and export both allowed, so any restriction has to be set explicitly.
 */
using System;
using System.Runtime.Serialization;
using Core.Services;

namespace Core.Config
{
    [Serializable]
    [DataContract(Namespace = "")]
    public class PermissionsInfo: IPermissionsInfo
    {
        [DataMember]
        public string[] AvailableCamsHashes { get; set; }
        
        [DataMember]
        public bool CanPlayArchive { get; set; }

        [DataMember]
        public bool CanExport { get; set; }


        public PermissionsInfo()
        {
            AvailableCamsHashes = Array.Empty<string>();
            CanPlayArchive = true;
            CanExport = true;
        }
    }
}
