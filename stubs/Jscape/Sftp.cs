// Stand-in for Jscape.Sftp (Sftp, its events, SftpFileNotFoundException, Packets.FileInfo): file
// transfer over SSH.NET's SftpClient on the login of Jscape.Ssh.SshParameters (port from
// JSCAPE_SSH_PORT, default 22). Paths are RemoteDir + file name.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Jscape.Ssh;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace Jscape.Sftp
{
    public class SftpException : Exception
    {
        public SftpException(string message) : base(message) { }
        public SftpException(string message, Exception inner) : base(message, inner) { }
    }

    /// <summary>
    /// Thrown where the remote file does not exist.
    /// </summary>
    public class SftpFileNotFoundException : SftpException
    {
        public SftpFileNotFoundException(string message, Exception inner) : base(message, inner) { }
    }

    public class SftpConnectedEventArgs : EventArgs
    {
        public SftpConnectedEventArgs(string host) { Host = host; }
        public string Host { get; private set; }
    }

    public class SftpDisconnectedEventArgs : EventArgs
    {
        public SftpDisconnectedEventArgs(string host) { Host = host; }
        public string Host { get; private set; }
    }

    /// <summary>
    /// An SFTP session.
    /// </summary>
    public class Sftp
    {
        public delegate void SftpConnectedEventHandler(object sender, SftpConnectedEventArgs args);
        public delegate void SftpDisconnectedEventHandler(object sender, SftpDisconnectedEventArgs args);

        public event SftpConnectedEventHandler SftpConnectedEvent;
        public event SftpDisconnectedEventHandler SftpDisconnectedEvent;

        private readonly SshParameters m_parameters;
        private SftpClient m_client;

        public Sftp(SshParameters parameters)
        {
            m_parameters = parameters;
            RemoteDir = "/";
        }

        public string LicenseKey { get; set; }
        public int Timeout { get; set; }
        public Stream DebugStream { get; set; }
        public string RemoteDir { get; set; }

        public bool IsConnected
        {
            get { return m_client != null && m_client.IsConnected; }
        }

        public void Connect()
        {
            Disconnect();
            try
            {
                m_client = new SftpClient(m_parameters.ToConnectionInfo(Timeout));
                m_client.Connect();
            }
            catch (Exception e)
            {
                Disconnect();
                throw new SftpException(e.Message, e);
            }
            SftpConnectedEvent?.Invoke(this, new SftpConnectedEventArgs(m_parameters.Host));
        }

        public void Disconnect()
        {
            bool wasConnected = IsConnected;
            if (m_client != null)
            {
                try { m_client.Disconnect(); } catch (Exception) { }
                m_client.Dispose();
                m_client = null;
            }
            if (wasConnected)
                SftpDisconnectedEvent?.Invoke(this, new SftpDisconnectedEventArgs(m_parameters.Host));
        }

        // SFTP moves bytes as they are; text and binary mode differ only in name here.
        public void SetTextMode() { }

        public void SetBinaryMode() { }

        public void Download(Stream target, string remoteFile)
        {
            Run(remoteFile, () => m_client.DownloadFile(RemotePath(remoteFile), target));
        }

        public void Download(string localPath, string remoteFile)
        {
            Run(remoteFile, () =>
            {
                using (var target = File.Create(localPath))
                    m_client.DownloadFile(RemotePath(remoteFile), target);
            });
        }

        public void Upload(System.IO.FileInfo localFile, string remoteFile)
        {
            Run(remoteFile, () =>
            {
                using (var source = localFile.OpenRead())
                    m_client.UploadFile(source, RemotePath(remoteFile), true);
            });
        }

        public void Upload(byte[] data, string remoteFile, bool append)
        {
            Run(remoteFile, () =>
            {
                if (append)
                {
                    using (var target = m_client.Open(RemotePath(remoteFile), FileMode.Append, FileAccess.Write))
                        target.Write(data, 0, data.Length);
                }
                else
                {
                    using (var source = new MemoryStream(data))
                        m_client.UploadFile(source, RemotePath(remoteFile), true);
                }
            });
        }

        public long GetFileSize(string remoteFile)
        {
            long size = 0;
            Run(remoteFile, () => size = m_client.GetAttributes(RemotePath(remoteFile)).Size);
            return size;
        }

        public void RenameFile(string oldName, string newName)
        {
            Run(oldName, () => m_client.RenameFile(RemotePath(oldName), RemotePath(newName)));
        }

        public void DeleteFile(string remoteFile)
        {
            Run(remoteFile, () => m_client.DeleteFile(RemotePath(remoteFile)));
        }

        /// <summary>
        /// The entries of RemoteDir, as Packets.FileInfo.
        /// </summary>
        public IEnumerator GetDirListing()
        {
            var list = new List<Packets.FileInfo>();
            Run(RemoteDir, () =>
            {
                foreach (var entry in m_client.ListDirectory(RemoteDir))
                    list.Add(new Packets.FileInfo(entry.Name, new Packets.FileAttributes(entry.IsDirectory)));
            });
            return list.GetEnumerator();
        }

        private string RemotePath(string file)
        {
            if (file.StartsWith("/"))
                return file;
            return (RemoteDir.EndsWith("/") ? RemoteDir : RemoteDir + "/") + file;
        }

        private void Run(string file, Action action)
        {
            if (!IsConnected)
                throw new SftpException("not connected");
            try
            {
                action();
            }
            catch (SftpPathNotFoundException e)
            {
                throw new SftpFileNotFoundException(RemotePath(file) + ": " + e.Message, e);
            }
            catch (Renci.SshNet.Common.SshException e)
            {
                throw new SftpException(e.Message, e);
            }
        }
    }
}

namespace Jscape.Sftp.Packets
{
    public class FileAttributes
    {
        public FileAttributes(bool isDirectory) { IsDirectory = isDirectory; }
        public bool IsDirectory { get; private set; }
    }

    /// <summary>
    /// One entry of a directory listing.
    /// </summary>
    public class FileInfo
    {
        public FileInfo(string name, FileAttributes attributes)
        {
            Name = name;
            Attributes = attributes;
        }

        public string Name { get; private set; }
        public FileAttributes Attributes { get; private set; }
    }
}
