/*
 * Gives the lounge its own lighting only while a relevant camera renders it. Before culling, it
 * saves the global ambient settings, swaps in a flat colour scaled by brightness, and turns on two
 * directional lights. After that camera finishes, it restores the saved state and turns the lights
 * off. The camera being lit is held in a field, so only one swap is active at a time and OnDisable
 * can undo a pending one.
 */
using RoR2; using UnityEngine; using UnityEngine.Rendering;
namespace BazaarCasino;
internal sealed class CasinoLighting:MonoBehaviour
{
    CasinoLounge room; Light key,fill; Camera rendering;
    AmbientMode previousMode; Color previousAmbient; SphericalHarmonicsL2 previousProbe;
    internal static void Create(CasinoLounge room)
    {
        var lighting=room.gameObject.AddComponent<CasinoLighting>();
        lighting.room=room;
        lighting.key=lighting.Sun("Casino warm fill",new Vector3(50f,-30f,0f),new Color(1f,.91f,.78f),1.25f);
        lighting.fill=lighting.Sun("Casino cool fill",new Vector3(35f,150f,0f),new Color(.7f,.84f,1f),.65f);
    }
    Light Sun(string name,Vector3 angles,Color color,float intensity)
    {
        var go=new GameObject(name);go.transform.SetParent(transform,false);go.transform.localRotation=Quaternion.Euler(angles);
        var light=go.AddComponent<Light>();light.type=LightType.Directional;light.color=color;light.intensity=intensity;
        // Lights start disabled, and only BeforeRender switches them on.
        light.shadows=LightShadows.None;light.renderMode=LightRenderMode.ForcePixel;light.enabled=false;return light;
    }
    void OnEnable(){Camera.onPreCull+=BeforeRender;Camera.onPostRender+=AfterRender;}
    void OnDisable()
    {Camera.onPreCull-=BeforeRender;Camera.onPostRender-=AfterRender;Restore();}
    void BeforeRender(Camera camera)
    {
        if(rendering||!room||!camera)return;
        if(camera.name!="CasinoScenePreloadCamera"&&camera!=CasinoBillboard.ViewCamera)return;
        var body=CasinoPlugin.LocalMaster?CasinoPlugin.LocalMaster.GetBody():null;
        // The lounge lighting applies when either the camera or the local player's body is inside
        // the lounge. A camera outside the room therefore still gets it while the player stands
        // within.
        if(!room.Contains(camera.transform.position)&&(!body||!room.Contains(body.corePosition)))return;
        rendering=camera;
        previousMode=RenderSettings.ambientMode;previousAmbient=RenderSettings.ambientLight;previousProbe=RenderSettings.ambientProbe;
        // Brightness defaults to 1.3 when there is no plugin instance; at 1.3 the key light runs
        // at 1.625 and the fill at 0.845.
        float brightness=CasinoPlugin.Instance?.LoungeBrightness??1.3f;
        var ambient=new Color(.36f,.39f,.44f)*brightness;
        var probe=new SphericalHarmonicsL2();probe.AddAmbientLight(ambient);
        RenderSettings.ambientMode=AmbientMode.Flat;RenderSettings.ambientLight=ambient;RenderSettings.ambientProbe=probe;
        key.intensity=1.25f*brightness;fill.intensity=.65f*brightness;
        key.enabled=fill.enabled=true;
    }
    void AfterRender(Camera camera){if(camera==rendering)Restore();}
    void Restore()
    {
        // The lights are switched off even when no settings were saved, since OnDisable calls this
        // unconditionally.
        if(key)key.enabled=false;if(fill)fill.enabled=false;
        if(!rendering)return;
        RenderSettings.ambientMode=previousMode;RenderSettings.ambientLight=previousAmbient;RenderSettings.ambientProbe=previousProbe;rendering=null;
    }
}
