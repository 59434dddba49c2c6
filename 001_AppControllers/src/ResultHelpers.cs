/*
 * Wraps media chunks and playlist text into ASP.NET Core file results with range support, and adds
 * a physical file result that runs a callback once sending ends.
 */
using System;
using System.Threading.Tasks;
using Core;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System.IO;
using System.Text;

namespace App.Controllers {
    internal class TempPhysicalFileResult : PhysicalFileResult {
        public Action Callback { get; }

        public TempPhysicalFileResult(string fileName, string contentType)
            : base(fileName, contentType) {
            Callback = () => { }; // default empty
        }

        public TempPhysicalFileResult(string fileName, Microsoft.Net.Http.Headers.MediaTypeHeaderValue contentType)
            : base(fileName, contentType) {
            Callback = () => { }; // default empty
        }

        public TempPhysicalFileResult(string fileName, string contentType, Action callback)
            : base(fileName, contentType) {
            Callback = callback;
        }

        /// <summary>
        /// The callback sits in finally, so it runs after the file was sent and also when sending
        /// threw, before that exception propagates.
        /// </summary>
        public override async Task ExecuteResultAsync(ActionContext context) {
            try {
                await base.ExecuteResultAsync(context).ConfigureAwait(false);
            } finally {
                Callback();
            }
        }
    }



    internal class ChunkResult : FileStreamResult {
        public ChunkResult(IMediaChunk chunk)
            : base(chunk.GetStream(), chunk.ContentType) {
            // Range processing lets clients ask for byte ranges and receive 206 partial responses
            // instead of the whole chunk.
            EnableRangeProcessing = true;
        }
    }



    internal class PlaylistResult : FileStreamResult {
        public PlaylistResult(IPlaylist playlist)
        : base(playlist.ContentAsStream(), playlist.ContentType) {
            EnableRangeProcessing = true;
        }
    }


    internal static class HlsHelper {
        public static Stream StringAsStream(this string str) {
            return AsStream(str);
        }


        public static Stream ContentAsStream(this IPlaylist playlist) {
            return AsStream(playlist.Content);
        }


        private static Stream AsStream(string content) {
            // Encodes as UTF-8 without a byte order mark; the MemoryStream wraps the array at
            // position zero, so readers start at the first byte.
            var bytes = Encoding.UTF8.GetBytes(content);
            return new MemoryStream(bytes);
        }
    }
}
