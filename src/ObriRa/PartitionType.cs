/*
 * Declares partition and filesystem types numbered consecutively from zero.
 */
namespace ObriRa;

/// <summary>
/// default(PartitionType) is FAT12, not Unknown, which is 27.
/// </summary>
public enum PartitionType : int {
    FAT12=0, FAT16=1, FAT32=2, NTFS=3, ExFAT=4, HFS=5, HFSPlus=6, Ext4=7,
    Xenix=8, Minix=9, UFS=10, UFS2=11, Sys5v2=12, HPFS=13, APFS=14, ReFS=15,
    ISO9660=16, Joliet=17, UDF=18, RedSea=19, CommodoreD64=20, PickR83=21, ZFS=22, BTRFS=23,
    F2FS=24, Swap=25, BitLockerContainer=26, Unknown=27
}
