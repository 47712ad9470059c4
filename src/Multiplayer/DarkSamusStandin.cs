using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using MphRead;
using MphRecomp.Render;
using OpenTK.Mathematics;

namespace MphRecomp.Multiplayer;

// Dark Samus stand-in models, built at load time from a recipe over the retail Samus_lod0:
// meshes are re-cut from its display lists and textured from the recipe's own PNGs. Three
// builds, by ModelNames: the body, the Alt ball, and the original Alt ball (which reads the
// Alt ball's files under other names).
public static class DarkSamusStandin
{
    public const string SourceModel = "Samus_lod0";

    /// <summary>
    /// Order matters: Builds and _available index into this array, index 0 selects the body
    /// resource folder, and index 2 triggers the file renaming in Build.
    /// </summary>
    public static readonly string[] ModelNames =
        { "DarkSamusStandin_lod0", "DarkSamusStandinAlt_lod0", "DarkSamusStandinAltOriginal_lod0" };

    /// <summary>
    /// Only the body name maps to the DarkSamus folder; both ball names, and any other name, use
    /// DarkSamusBall.
    /// </summary>
    private static string ResourceDir(string name) => name == ModelNames[0]
        ? "recipes/standin/DarkSamus/" : "recipes/standin/DarkSamusBall/";

    // Registers the stand-ins with the model reader at module load, chaining any handler
    // installed before.
    [ModuleInitializer]
    internal static void Init()
    {
        // The earlier handler is captured before being replaced, so names outside ModelNames still
        // reach it; with no earlier handler those names yield null.
        var previous = Read.HostBuildModel;
        // Builds from embedded resources, since dir is null; the ??= means only the first logged
        // message is kept.
        Read.HostBuildModel = name => ModelNames.Contains(name) ? Build(null, name, m =>
        {
            LastMessage ??= m;
        }) : previous?.Invoke(name);
    }

    // The first message a build or load attempt reported.
    public static string? LastMessage { get; private set; }

    /// <summary>
    /// Each of these properties triggers at most one successful load per name; later reads return
    /// the cached answer.
    /// </summary>
    public static bool Available => Builds(0);
    public static bool BallAvailable => Builds(1);
    public static bool OriginalBallAvailable => Builds(2);

    /// <summary>
    /// Tri-state cache: null means untried or failed with an exception, true means the expected
    /// model loaded, and false means some other model came back.
    /// </summary>
    private static readonly bool?[] _available = new bool?[3];
    private static readonly object _lock = new();

    private static bool Builds(int i)
    {
        lock (_lock)
        {
            // An exception leaves the entry null, so the load is attempted again on the next query
            // while that query returns false.
            if (_available[i] == null)
            {
                try
                {
                    _available[i] = Read.GetModelInstance(ModelNames[i]).Model.Name == ModelNames[i];
                }
                catch (Exception e)
                {
                    LastMessage ??= $"Dark Samus stand-in: {ModelNames[i]} not loaded ({e.GetType().Name}: {e.Message})";
                }
            }
            return _available[i] == true;
        }
    }

    // Fingerprint of the model the recipe was made from: lists of material name (with its
    // texture's dimensions) and display list opcodes (with arguments). The recipe pins this;
    // building from any other source is refused.
    public static string SourceHash( Model rom )
    {
        var sb = new StringBuilder();
        // Each mesh adds one line of the form "material|WxH|code,arg,...;code;...\n". An
        // untextured material leaves the dimensions empty, giving "name||...". Mesh order and
        // instruction order both change the hash.
        foreach ( Mesh mesh in rom.Meshes )
        {
            Material mat = rom.Materials[mesh.MaterialId];
            sb.Append( mat.Name ).Append( '|' );
            if ( mat.TextureId >= 0 )
            {
                // Dimensions come from the first recolor's textures only.
                Texture tex = rom.Recolors[0].Textures[mat.TextureId];
                sb.Append( tex.Width ).Append( 'x' ).Append( tex.Height );
            }
            sb.Append( '|' );
            foreach ( RenderInstruction i in rom.RenderInstructionLists[mesh.DlistId] )
            {
                sb.Append( ( (uint)i.Code ).ToString( "x" ) );
                foreach ( uint a in i.Arguments ) sb.Append( ',' ).Append( a.ToString( "x" ) );
                sb.Append( ';' );
            }
            sb.Append( '\n' );
        }
        // Lowercase hex SHA-256 of the UTF-8 text, 64 characters, compared as exact text against
        // the recipe's strings.
        return Convert.ToHexString( System.Security.Cryptography.SHA256.HashData(
            Encoding.UTF8.GetBytes( sb.ToString() ) ) ).ToLowerInvariant();
    }

    // `dir`: build from a directory of files by the names recipe.json uses; null reads the
    // embedded copies. Null when the source isn't the one the recipe was made from or the
    // build failed (and a note said why).
    public static Model? Build( string? dir, string name, Action<string>? log = null )
    {
        // In directory mode a missing file gives null rather than an exception. In embedded mode
        // the folder chosen by model name is prefixed, e.g. "recipe.json" for the body becomes
        // "recipes/standin/DarkSamus/recipe.json".
        Func<string, Stream?> open = dir != null
            ? file => ( File.Exists( Path.Combine( dir, file ) ) ? File.OpenRead( Path.Combine( dir, file ) ) : null )
            : file => OpenEmbedded( ResourceDir( name ) + file );
        // the original ball reads its art under other file names
        if ( name == ModelNames[2] )
        {
            // The previous opener is captured so the renaming runs before lookup; a request for
            // ball_v2.png opens ball_lines.png, and other names pass through unchanged.
            var edited = open;
            open = file => edited( file switch { "ball_v2.png" => "ball_lines.png",
                                   "ball_v2_glow.png" => "ball_glow.png", _ => file } );
        }
        try
        {
            // Failures in parsing, PNG decoding or a missing base material all surface here as a
            // logged null.
            return BuildFrom( open, name, log );
        }
        catch ( Exception e )
        {
            log?.Invoke( $"Dark Samus stand-in: not built ({e.GetType().Name}: {e.Message})" );
            return null;
        }
    }

    // Embedded resources, matched by their name with backslashes read as slashes.
    private static Stream? OpenEmbedded( string path )
    {
        var assembly = typeof( DarkSamusStandin ).Assembly;
        // Scans every resource name on each call and takes the first match, so
        // "recipes\standin\DarkSamus\recipe.json" matches the slash form.
        string? resource = assembly.GetManifestResourceNames()
            .FirstOrDefault( n => n.Replace( '\\', '/' ) == path );
        return resource == null ? null : assembly.GetManifestResourceStream( resource );
    }

    private static Model BuildFrom( Func<string, Stream?> open, string name, Action<string>? log )
    {
        using Stream? recipe = open( "recipe.json" );
        // Returns null via null!, which Build passes straight out, so a missing recipe yields no
        // model.
        if ( recipe == null )
        {
            log?.Invoke( "Dark Samus stand-in: no recipe" );
            return null!;
        }
        using JsonDocument doc = JsonDocument.Parse( recipe );
        JsonElement root = doc.RootElement;
        // The source comes from the recipe's "source" property, not from SourceModel.
        Model src = Read.GetModelInstance( root.GetProperty( "source" ).GetString()! ).Model;
        string srcHash = SourceHash( src );
        // "sourceHash" is required (GetProperty throws when absent); "sourceHashes" optionally
        // adds more accepted values.
        var acceptedHashes = new List<string> { root.GetProperty( "sourceHash" ).GetString()! };
        if ( root.TryGetProperty( "sourceHashes", out JsonElement extraHashes ) )
            acceptedHashes.AddRange( extraHashes.EnumerateArray().Select( e => e.GetString()! ) );
        if ( !acceptedHashes.Contains( srcHash ) )
        {
            log?.Invoke( $"Dark Samus stand-in: source {src.Name} hash {srcHash} isn't one the recipe was made from" );
            return null!;
        }

        // source corners, decoded from the display lists
        var corners = new List<Corner[]>();
        var difAmb = new List<uint>();
        for ( int i = 0; i < src.Meshes.Count; i++ )
        {
            // Decode yields 13 floats per corner in the order unpacked below; a trailing partial
            // group is dropped by the integer division.
            float[] data = DsDisplayList.Decode( src, src.Meshes[i], false, false );
            var list = new Corner[data.Length / 13];
            for ( int v = 0; v < list.Length; v++ )
            {
                int j = v * 13;
                list[v] = new Corner
                {
                    Pos = new Vector3( data[j], data[j + 1], data[j + 2] ),
                    Normal = new Vector3( data[j + 3], data[j + 4], data[j + 5] ),
                    R = data[j + 6], G = data[j + 7], B = data[j + 8],
                    Mode = data[j + 9], Uv = new Vector2( data[j + 10], data[j + 11] ),
                    Matrix = (int)data[j + 12]
                };
            }
            corners.Add( list );
            // the mesh's most common DIF_AMB word; mode-0 corners keep its upper bits
            difAmb.Add( src.RenderInstructionLists[src.Meshes[i].DlistId]
                .Where( i => i.Code == InstructionCode.DIF_AMB ).Select( i => i.Arguments[0] )
                .GroupBy( a => a ).OrderByDescending( g => g.Count() ).Select( g => g.Key )
                .FirstOrDefault( 0x00188000u ) );
        }

        // Without "lift" the factor is 1, so textures are not brightened.
        float lift = root.TryGetProperty( "lift", out JsonElement liftEl ) ? liftEl.GetSingle() : 1f;
        JsonElement recipeMeshes = root.GetProperty( "meshes" );
        var meshRecipes = recipeMeshes.EnumerateArray().ToList();
        var materials = new List<RawMaterial>();
        var meshes = new List<RawMesh>();
        var dlists = new List<DisplayList>();
        var instructions = new List<IReadOnlyList<RenderInstruction>>();
        var textures = new List<Texture>();
        var texData = new List<IReadOnlyList<TextureData>>();
        int triCount = 0;

        // Each recipe entry adds one texture, one material, one instruction list, one display list
        // entry and one mesh, and a second set of each when it has a glow. The four lists grow
        // together so their indices stay paired.
        for ( int i = 0; i < meshRecipes.Count; i++ )
        {
            JsonElement rec = meshRecipes[i];
            string material = rec.GetProperty( "material" ).GetString()!;
            string baseName = rec.GetProperty( "base" ).GetString()!;
            // Index of the first source mesh whose material name equals "base". First throws when
            // none matches, which Build turns into a null result. That mesh lends its material,
            // DIF_AMB word, majority mode and display list entry.
            int build = Enumerable.Range( 0, src.Meshes.Count )
                .First( m => src.Materials[src.Meshes[m].MaterialId].Name == baseName );
            Material baseMat = src.Materials[src.Meshes[build].MaterialId];
            var (tex, pixels) = LoadPng( open, rec.GetProperty( "image" ).GetString()!, lift: lift );
            textures.Add( tex );
            texData.Add( pixels );

            bool coloredOnly = true;
            var ccorners = new List<Corner>();
            // Each corner array reads as [mesh, index, dx, dy, dz, du, dv, dr, dg, db, nx, ny,
            // nz]; entries past the end read as 0 through F.
            foreach ( JsonElement c in rec.GetProperty( "corners" ).EnumerateArray() )
            {
                float F( int i ) => c.GetArrayLength() > i ? c[i].GetSingle() : 0f;
                int idx = c[0].GetInt32();
                int v = c[1].GetInt32();
                // A source corner plus offsets, with matrix, normal and mode kept. For example,
                // [2, 7, 0, 0.01] copies corner 7 of source mesh 2 with Y raised by 0.01.
                if ( idx >= 0 )
                {
                    coloredOnly = false;
                    Corner cc = corners[idx][v];
                    ccorners.Add( new Corner
                    {
                        Matrix = cc.Matrix,
                        Pos = cc.Pos + new Vector3( F( 2 ), F( 3 ), F( 4 ) ),
                        Normal = cc.Normal,
                        Uv = cc.Uv + new Vector2( F( 5 ), F( 6 ) ),
                        R = cc.R + F( 7 ), G = cc.G + F( 8 ), B = cc.B + F( 9 ),
                        Mode = cc.Mode
                    } );
                }
                else
                {
                    // A negative mesh index marks a template corner: v is a node number, its
                    // matrix slot is the first position in NodeMatrixIds holding v, and the values
                    // are absolute.
                    int matrix = -1;
                    for ( int n = 0; n < src.NodeMatrixIds.Count; n++ )
                        if ( src.NodeMatrixIds[n] == v ) { matrix = n; break; }
                    if ( matrix < 0 ) throw new InvalidDataException( $"node {v} has no matrix id" );
                    ccorners.Add( new Corner
                    {
                        Matrix = matrix,
                        Pos = new Vector3( F( 2 ), F( 3 ), F( 4 ) ),
                        Uv = new Vector2( F( 5 ), F( 6 ) ),
                        R = F( 7 ), G = F( 8 ), B = F( 9 ),
                        Normal = new Vector3( F( 10 ), F( 11 ), F( 12 ) ),
                        // template corners: the build mesh's own majority mode
                        Mode = corners[build].Length > 0
                            ? corners[build].GroupBy( c => c.Mode ).MaxBy( g => g.Count() )!.Key
                            : 2f
                    } );
                }
            }
            // Corners are taken in threes; a leftover one or two are not counted.
            triCount += ccorners.Count / 3;

            // A nonzero lighting byte from the base material makes DisplayListFor emit NORMAL
            // commands.
            bool lighting = baseMat.InitLighting != 0;
            byte lightCode = lighting ? baseMat.InitLighting : (byte)0;
            // A mesh made only of template corners is forced to back-face culling; otherwise the
            // base material's culling is kept.
            var mat = coloredOnly ? CullingMode.Back : baseMat.Culling;
            // A "texgen" of "none" makes MaterialRaw write 0 for the texgen mode so the corners'
            // UVs are used as given.
            bool ownUv = rec.TryGetProperty( "texgen", out JsonElement tg ) && tg.GetString() == "none";
            instructions.Add( DisplayListFor( ccorners, lighting, tex.Width, tex.Height, difAmb[build] ) );
            // The display list entry is reused from the build mesh, while the instructions are
            // newly encoded.
            dlists.Add( src.DisplayLists[src.Meshes[build].DlistId] );
            // textures.Count - 1 is the texture just loaded for this entry.
            materials.Add( MaterialRaw( baseMat, material, textures.Count - 1, lightCode, mat, ownUv ) );
            meshes.Add( MeshRaw( materials.Count - 1, instructions.Count - 1 ) );
            if ( rec.TryGetProperty( "glow", out JsonElement glowEl ) )
            {
                float glowStrength = rec.TryGetProperty( "glowStrength", out JsonElement gsEl ) ? gsEl.GetSingle() : 1f;
                // The presence of a glow selects LoadPng's alpha-keeping path instead of the lift
                // path.
                var (gTex, gData) = LoadPng( open, glowEl.GetString()!, glowStrength );
                textures.Add( gTex );
                texData.Add( gData );
                // only the triangles whose UVs cover some visible glow texel are emitted, untinted
                var gcorners = new List<Corner>();
                // t + 2 < Count skips a trailing partial triangle.
                for ( int t = 0; t + 2 < ccorners.Count; t += 3 )
                {
                    if ( !Glows( gData, gTex.Width, gTex.Height, ccorners[t].Uv, ccorners[t + 1].Uv, ccorners[t + 2].Uv ) )
                        continue;
                    for ( int g = t; g < t + 3; g++ )
                    {
                        Corner cc = ccorners[g];
                        gcorners.Add( new Corner
                        {
                            Matrix = cc.Matrix, Pos = cc.Pos, Normal = cc.Normal, Uv = cc.Uv,
                            R = 1f, G = 1f, B = 1f, Mode = 1f
                        } );
                    }
                }
                // Unlit, so no normals. White mode-1 corners encode to a single COLOR of 0x7FFF
                // (31 in each channel), written once.
                instructions.Add( DisplayListFor( gcorners, false, gTex.Width, gTex.Height, difAmb[build] ) );
                dlists.Add( src.DisplayLists[src.Meshes[build].DlistId] );
                // material: same shape, lighting off, the glow texture
                materials.Add( MaterialRaw( baseMat, $"{material}_glow", textures.Count - 1, 0, mat, ownUv ) );
                meshes.Add( MeshRaw( materials.Count - 1, instructions.Count - 1 ) );
                triCount += gcorners.Count / 3;
            }
        }

        // The fields at 72, 96 and 40 receive the new material, mesh and texture counts, and the
        // field at 48 is zeroed. Counts above 65535 would wrap in the ushort casts.
        Header header = Patch( src.Header, (72, (ushort)materials.Count), (96, (ushort)meshes.Count),
            (40, (ushort)textures.Count), (48, 0) );
        var nodes = src.RawNodes.ToList();
        bool set = false;
        // The first node with meshes gets the total mesh count at offset 76, and later
        // mesh-bearing nodes get 0. Each of them has offset 78 zeroed.
        for ( int i = 0; i < nodes.Count; i++ )
            if ( nodes[i].MeshCount != 0 )
            {
                nodes[i] = Patch( nodes[i], (76, (ushort)( set ? 0 : meshes.Count )), (78, 0) );
                set = true;
            }

        // One recolor holding all new textures and no palettes.
        Recolor recolor = new( "peldavex", textures, Array.Empty<Palette>(), texData,
            Array.Empty<IReadOnlyList<PaletteData>>() );
        // as many recolors as the source model has, all the same
        int recolorCount = Metadata.GetModelByName( src.Name )?.Recolors.Count ?? src.Recolors.Count;
        var recolors = Enumerable.Repeat( recolor, Math.Max( 1, recolorCount ) ).ToList();
        // the host may add recolors of its own
        foreach ( Recolor extra in Read.HostExtraRecolors?.Invoke( name, recolors ) ?? [] )
            recolors.Add( extra );

        // Animation groups and their offsets are copied from the source unchanged.
        var groups = new AnimationResults();
        groups.NodeAnimationGroups.AddRange( src.AnimationGroups.Node );
        groups.MaterialAnimationGroups.AddRange( src.AnimationGroups.Material );
        groups.TexcoordAnimationGroups.AddRange( src.AnimationGroups.Texcoord );
        groups.TextureAnimationGroups.AddRange( src.AnimationGroups.Texture );
        groups.NodeGroupOffsets.AddRange( src.AnimationGroups.Offsets.Node );
        groups.MaterialGroupOffsets.AddRange( src.AnimationGroups.Offsets.Material );
        groups.TexcoordGroupOffsets.AddRange( src.AnimationGroups.Offsets.Texcoord );
        groups.TextureGroupOffsets.AddRange( src.AnimationGroups.Offsets.Texture );
        // The log shows only the first 12 hex characters of the hash.
        log?.Invoke( $"Dark Samus stand-in: built {name} from {src.Name} ({srcHash[..12]}): {meshes.Count} meshes, {triCount} tris, {textures.Count} textures" );
        return new Model( name, false, header, nodes, meshes, materials, dlists, instructions, groups,
            src.TextureMatrices, recolors, src.NodeMatrixIds, src.NodePos, src.NodeInitPos, src.NodePosCounts, src.NodePosScales );
    }

    // One mesh's display list: per corner its matrix, color, normal (lit meshes only),
    // texcoord and VTX_16 position, between BEGIN_VTXS and END_VTXS.
    private static List<RenderInstruction> DisplayListFor( List<Corner> corners, bool lit, int width, int height, uint difAmb )
    {
        var result = new List<RenderInstruction>( corners.Count * 5 + 4 );
        // The matrix starts at -1, so the first corner always emits MTX_RESTORE. The caches start
        // at uint.MaxValue, which encoded values normally differ from, so the first corner's
        // values get written.
        int matrix = -1;
        uint color = uint.MaxValue, normal = uint.MaxValue, uv = uint.MaxValue;
        bool open = false;
        foreach ( Corner c in corners )
        {
            if ( c.Matrix != matrix )
            {
                // The first MTX_RESTORE precedes BEGIN_VTXS, while later matrix changes fall
                // inside the single open vertex block.
                result.Add( new RenderInstruction( InstructionCode.MTX_RESTORE, (uint)c.Matrix ) );
                matrix = c.Matrix;
            }
            if ( !open ) { result.Add( new RenderInstruction( InstructionCode.BEGIN_VTXS, 0u ) ); open = true; }
            // Five-bit channels with R in bits 0–4, G in 5–9 and B in 10–14. For example, R=1,
            // G=0.5, B=0 gives 31 | 16<<5 = 0x21F.
            uint rgb = Channel( c.R ) | Channel( c.G ) << 5 | Channel( c.B ) << 10;
            // mode 1 sets the vertex color; mode 0 sets diffuse/ambient over the mesh's own word
            if ( c.Mode == 1f && rgb != color )
            {
                result.Add( new RenderInstruction( InstructionCode.COLOR, rgb ) );
                color = rgb;
            }
            else if ( c.Mode == 0f && ( difAmb & 0xFFFF8000 | rgb ) != color )
            {
                color = difAmb & 0xFFFF8000 | rgb;
                result.Add( new RenderInstruction( InstructionCode.DIF_AMB, color ) );
            }
            if ( lit )
            {
                // Three signed 10-bit fields at bits 0, 10 and 20.
                uint n = Ten( c.Normal.X ) | Ten( c.Normal.Y ) << 10 | Ten( c.Normal.Z ) << 20;
                if ( n != normal )
                {
                    result.Add( new RenderInstruction( InstructionCode.NORMAL, n ) );
                    normal = n;
                }
            }
            // U in the low 16 bits and V in the high, both in 1/16 texels. For example, U=0.5 on a
            // 64-wide texture gives 32 texels, encoded as 0x200.
            uint texcoord = Texel( c.Uv.X * width ) | Texel( c.Uv.Y * height ) << 16;
            if ( texcoord != uv )
            {
                result.Add( new RenderInstruction( InstructionCode.TEXCOORD, texcoord ) );
                uv = texcoord;
            }
            // X and Y share the first argument and Z takes the second. Each is 4.12 fixed point,
            // so 1.0 becomes 0x1000 and -1.0 becomes 0xF000.
            result.Add( new RenderInstruction( InstructionCode.VTX_16,
                Fx( c.Pos.X ) | Fx( c.Pos.Y ) << 16, Fx( c.Pos.Z ) ) );
        }
        if ( open ) result.Add( new RenderInstruction( InstructionCode.END_VTXS ) );
        return result;
    }

    private static bool Glows( List<TextureData> data, int width, int height, Vector2 a, Vector2 b, Vector2 c )
    {
        // Tests the UV bounding box in texels, inclusive on both ends, rather than the exact
        // triangle. For example, U from 0.5 to 0.75 on a 16-wide map checks columns 8 through 12.
        int minX = (int)MathF.Floor( MathF.Min( a.X, MathF.Min( b.X, c.X ) ) * width );
        int maxX = (int)MathF.Ceiling( MathF.Max( a.X, MathF.Max( b.X, c.X ) ) * width );
        int minY = (int)MathF.Floor( MathF.Min( a.Y, MathF.Min( b.Y, c.Y ) ) * height );
        int maxY = (int)MathF.Ceiling( MathF.Max( a.Y, MathF.Max( b.Y, c.Y ) ) * height );
        for ( int y = minY; y <= maxY; y++ )
        for ( int x = minX; x <= maxX; x++ )
            if ( data[( y % height + height ) % height * width + ( x % width + width ) % width].Alpha > 0 )
                return true;
        return false;
    }

    /// <summary>
    /// Maps 0..1 to 0..31, with anything outside clamped.
    /// </summary>
    private static uint Channel( float v ) => (uint)Math.Clamp( (int)MathF.Round( v * 31f ), 0, 31 );
    private static uint Ten( float v ) => (uint)( Math.Clamp( (int)MathF.Round( v * 512f ), -512, 511 ) & 0x3FF ); // data/512, signed 10-bit
    private static uint Texel( float texels ) => (ushort)(short)Math.Clamp( (int)MathF.Round( texels * 16f ), short.MinValue, short.MaxValue ); // 1/16 texel, signed
    /// <summary>
    /// 4.12 fixed point clamped to a signed 16-bit value, so magnitudes beyond about 8 saturate.
    /// </summary>
    private static uint Fx( float v ) => (ushort)(short)Math.Clamp( (int)MathF.Round( v * 4096f ), short.MinValue, short.MaxValue );

    // A PNG as 15-bit direct color with the opaque bit. Glow maps keep their alpha, capped
    // at 250; other images are opaque from alpha 128 and brightened by `lift` up to the
    // brightest channel's limit.
    private static (Texture, List<TextureData>) LoadPng( Func<string, Stream?> open, string file, float? glow = null, float lift = 1f )
    {
        // Maps 0..255 to 0..31 with rounding.
        uint Five( float v ) => (uint)Math.Clamp( (int)MathF.Round( v / 255f * 31f ), 0, 31 );
        using Stream stream = open( file ) ?? throw new FileNotFoundException( file );
        using var image = SixLabors.ImageSharp.Image.Load<SixLabors.ImageSharp.PixelFormats.Rgba32>( stream );
        var data = new List<TextureData>( image.Width * image.Height );
        for ( int y = 0; y < image.Height; y++ )
        for ( int x = 0; x < image.Width; x++ )
        {
            var p = image[x, y];
            if ( glow != null )
            {
                // Glow texels with any alpha get bit 15 set; alpha 0 leaves the texel transparent.
                byte a = Math.Min( p.A, (byte)250 );
                uint color = Five( p.R ) | Five( p.G ) << 5 | Five( p.B ) << 10
                    | ( a > 0 ? 0b1000000000000000u : 0u );
                data.Add( new TextureData( color, a ) );
                continue;
            }
            // Alpha below 128 gives a transparent texel with bit 15 clear and stored alpha 0.
            bool opaque = p.A >= 128;
            float max = Math.Max( p.R, Math.Max( p.G, p.B ) );
            // Scales by lift unless that would push the brightest channel past 255, in which case
            // the scale stops there. For example, lift 1.5 on (200,100,50) gives k = 1.275 and
            // channels 31, 16, 8.
            float k = max * lift > 255f ? 255f / max : lift;
            uint color2 = Five( p.R * k ) | Five( p.G * k ) << 5 | Five( p.B * k ) << 10;
            data.Add( new TextureData( color2 | ( opaque ? 0b1000000000000000u : 0u ),
                opaque ? (byte)255 : (byte)0 ) );
        }
        // Width and height are cast to ushort.
        return ( new Texture( TextureFormat.DirectRgb, (ushort)image.Width, (ushort)image.Height ), data );
    }

    // A RawMaterial written byte for byte from the source material, under its own name,
    // texture, lighting and culling.
    private static RawMaterial MaterialRaw( Material m, string name, int texture, byte lighting, CullingMode culling, bool ownUv = false )
    {
        using MemoryStream ms = new();
        using BinaryWriter w = new( ms );
        // The name fills a 64-byte field with at most 63 ASCII characters, so at least one zero
        // byte follows it.
        byte[] text = new byte[64];
        Encoding.ASCII.GetBytes( name, 0, Math.Min( name.Length, 63 ), text, 0 );
        w.Write( text );
        w.Write( lighting );             // 0x40 lighting flag
        w.Write( (byte)culling );        // 0x41
        w.Write( m.Alpha );              // 0x42
        w.Write( m.Wireframe );          // 0x43
        w.Write( (short)-1 );            // 0x44
        w.Write( (short)texture );       // 0x46
        w.Write( (byte)m.XRepeat );      // 0x48
        w.Write( (byte)m.YRepeat );      // 0x49
        foreach ( ColorRgb color in new[] { m.Diffuse, m.Ambient, m.Specular } )
        {
            w.Write( color.Red );
            w.Write( color.Green );
            w.Write( color.Blue );       // 0x4A..0x52
        }
        w.Write( (byte)0 );              // 0x53
        w.Write( (uint)m.PolygonMode );  // 0x54
        w.Write( (byte)m.RenderMode );   // 0x58
        w.Write( (byte)m.AnimationFlags ); // 0x59
        w.Write( (ushort)0 );            // 0x5A
        w.Write( ownUv ? 0u : (uint)m.TexgenMode ); // 0x5C
        w.Write( (ushort)0 );            // 0x60
        w.Write( (ushort)0 );            // 0x62
        w.Write( m.MatrixId );     // 0x64
        // Texture scale and translation are stored as 4.12 fixed point. Rotation uses 65536 units
        // per turn, so π/2 becomes 16384.
        w.Write( (int)MathF.Round( m.ScaleS * 4096f ) ); // 0x68
        w.Write( (int)MathF.Round( m.ScaleT * 4096f ) ); // 0x6C
        w.Write( (ushort)MathF.Round( m.RotateZ / ( 2 * MathF.PI ) * 65536f ) ); // 0x70
        w.Write( (ushort)0 );            // 0x72
        w.Write( (int)MathF.Round( m.TranslateS * 4096f ) ); // 0x74
        w.Write( (int)MathF.Round( m.TranslateT * 4096f ) ); // 0x78
        w.Write( (ushort)0 );            // 0x7C
        w.Write( (ushort)0 );            // 0x7E
        w.Write( (byte)0 );              // 0x80
        w.Write( (byte)0 );              // 0x81
        w.Write( (ushort)0 );            // 0x82
        // The writes end at 0x84 bytes, which ReadStruct reads back as a RawMaterial.
        return Read.ReadStruct<RawMaterial>( ms.ToArray() );
    }

    private static RawMesh MeshRaw( int material, int dlist )
    {
        // Material index in bytes 0–1 and display list index in bytes 2–3, in the machine's byte
        // order; indices above 65535 wrap.
        byte[] data = new byte[4];
        BitConverter.TryWriteBytes( data.AsSpan( 0 ), (ushort)material );
        BitConverter.TryWriteBytes( data.AsSpan( 2 ), (ushort)dlist );
        return Read.ReadStruct<RawMesh>( data );
    }

    /// <summary>
    /// Marshals the struct to bytes, overwrites a ushort at each given offset, and reads it back.
    /// An offset within 2 bytes of the end makes TryWriteBytes write nothing.
    /// </summary>
    private static T Patch<T>( T value, params (int Off, ushort Val)[] fields ) where T : struct
    {
        int size = Marshal.SizeOf<T>();
        byte[] data = new byte[size];
        IntPtr ptr = Marshal.AllocHGlobal( size );
        try
        {
            Marshal.StructureToPtr( value, ptr, false );
            Marshal.Copy( ptr, data, 0, size );
        }
        finally { Marshal.FreeHGlobal( ptr ); }
        foreach ( var (off, val) in fields )
            BitConverter.TryWriteBytes( data.AsSpan( off ), val );
        return Read.ReadStruct<T>( data );
    }

    /// <summary>
    /// A reference type, so derived corners are built as new instances rather than edited in place.
    /// </summary>
    private sealed class Corner
    {
        public int Matrix;
        public Vector3 Pos, Normal;
        public Vector2 Uv;
        public float R, G, B;
        /// <summary>
        /// Mode is compared exactly against 1f and 0f.
        /// </summary>
        public float Mode;   // 1 sets COLOR, 0 sets DIF_AMB, other values neither
    }
}
