/*
 * Declares a disposable contract for checking and opening paths, moving bytes through a buffer,
 * and flushing.
 */
using System;

namespace App.Core;

public interface IStreamAccess : IDisposable {
    bool Exists(string path);
    FileInfoRecord Open(string path, int mode);
    void Flush();
    int Transfer(long offset, byte[] buffer, int count);
    int Position();
}
