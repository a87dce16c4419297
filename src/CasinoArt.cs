/*
 * Loads PNG sprites embedded in the assembly by name and caches them in a static dictionary shared
 * by every instance. WarmAll preloads a fixed set up front, and ReleaseShared later destroys all
 * cached textures and sprites at once.
 */
using System.Collections.Generic; using System.IO; using UnityEngine; using UnityEngine.UI;
namespace BazaarCasino;
internal sealed class CasinoArt:System.IDisposable
{
    static readonly Dictionary<string,Sprite> sprites=new Dictionary<string,Sprite>();
    internal Sprite Get(string name)
    {
        if(sprites.TryGetValue(name,out var cached))return cached;
        // The resource name is BazaarCasino.Assets plus the name plus .png. An unknown name throws
        // instead of returning null.
        using var stream=typeof(CasinoArt).Assembly.GetManifestResourceStream("BazaarCasino.Assets."+name+".png");
        if(stream==null)throw new FileNotFoundException("Missing embedded casino artwork: "+name);
        using var memory=new MemoryStream(); stream.CopyTo(memory);
        var tex=new Texture2D(2,2,TextureFormat.RGBA32,false);
        if(!tex.LoadImage(memory.ToArray(),true))throw new IOException("Invalid casino artwork: "+name);
        tex.filterMode=FilterMode.Bilinear;
        var sprite=Sprite.Create(tex,new Rect(0,0,tex.width,tex.height),new Vector2(.5f,.5f),100f);
        sprites[name]=sprite; return sprite;
    }
    internal static void WarmAll()
    {
        var art=new CasinoArt();
        art.Get("back");art.Get("chip");art.Get("ball");
        for(int i=0;i<6;i++)art.Get("slot"+i);
        for(int i=0;i<52;i++)art.Get("card"+i);
    }
    public void Dispose(){}
    internal static void ReleaseShared()
    {
        // Sprites handed out earlier are left pointing at destroyed objects after this.
        foreach(var sprite in sprites.Values){Object.Destroy(sprite.texture);Object.Destroy(sprite);}
        sprites.Clear();
    }
}
