/*
 * Declares the asynchronous download contract that copies a resource at a URI into a
 * caller-supplied stream with a limit, progress and cancellation.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace WelsaVio
{
    public interface IUpdateTransport
    {
        Task Download(Uri uri,Stream destination,long limit,Action<long> progress,CancellationToken token);
    }
}
