/*
 * Stores mod order and disabled mods as two string lists that start empty rather than null.
 */
using MphRead.Formats;
using MphRecomp.Mods;
using OpenTK.Mathematics;
using System.Collections.Generic;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Concentus;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace MphRecomp.Mods {
    public sealed class ModManagerState {
        public List<string> Order { get; set; } = new();

        /// <summary>
        /// This list is kept apart from Order, so nothing here keeps it a subset of Order or free
        /// of duplicates.
        /// </summary>
        public List<string> Disabled { get; set; } = new();
    }
}
