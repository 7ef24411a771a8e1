// Stand-in for the maker's IO abstractions (SELVEREN.Common.Core.IO, also JS.Common.Core.IO and DorneBex.Core.IO):
// the socket interfaces a TCP client is written against, and the file abstraction (JS.Common.IO.IFile).
namespace SELVEREN.Common.Core.IO
{
    public interface ISocketProvider
    {
        IStreamSocket CreateStream();
    }

    public interface IStreamSocket
    {
        bool Connected { get; }

        int ReceiveTimeout { get; set; }

        void Connect(byte[] ipAddress, int port);

        int Receive(byte[] buffer);

        int Send(byte[] buffer);

        void Shutdown();
    }
}

namespace JS.Common.IO
{
    /// <summary>The maker's file-system abstraction: the one member its callers use.</summary>
    public interface IFile
    {
        void AppendAllText(string path, string contents);
    }
}
