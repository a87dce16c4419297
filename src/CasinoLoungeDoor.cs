/*
 * Builds the lounge's portal doors as trigger colliders that the game's interaction system can
 * pick up, and hands a door's use to the plugin. The plugin tells entrance from exit through
 * IsExit. A billboard component keeps each door's floating prompt turned toward the viewing
 * camera.
 */
using System.Linq; using RoR2; using UnityEngine;
namespace BazaarCasino;
internal sealed class CasinoLoungeDoor:MonoBehaviour,IInteractable
{
    internal CasinoLounge Room; internal bool IsExit;
    internal static CasinoLoungeDoor Create(CasinoLounge room,bool exit,Vector3 position,Quaternion rotation)
    {
        var go=new GameObject(exit?"CasinoLoungeExit":"CasinoLoungeEntrance");go.transform.SetPositionAndRotation(position,rotation);
        // The EntityLocator points at the door's own object, so a hit on the trigger box resolves
        // to this door. The box is 2.8 by 4 by 0.8 and raised 2 so it fills the doorway.
        go.layer=LayerIndex.defaultLayer.intVal;var locator=go.AddComponent<EntityLocator>();locator.entity=go;var box=go.AddComponent<BoxCollider>();
        box.center=new Vector3(0,2,0);box.size=new Vector3(2.8f,4,.8f);box.isTrigger=true;
        var door=go.AddComponent<CasinoLoungeDoor>();door.Room=room;door.IsExit=exit;
        var gold=new Color(.9f,.7f,.25f);
        foreach(int side in new[]{-1,1})room.Cube("PortalFrame",new Vector3(side*1.5f,2.2f,0),new Vector3(.25f,4.4f,.4f),gold,false,go.transform);
        room.Cube("PortalLintel",new Vector3(0,4.3f,0),new Vector3(3.25f,.25f,.4f),gold,false,go.transform);
        var shimmer=room.Cube("LunarDoor",new Vector3(0,2.1f,0),new Vector3(2.75f,4,.12f),new Color(.07f,.48f,.64f),false,go.transform);
        // Cube gave the panel its own material copy, so raising its emission affects only this
        // door.
        var mat=shimmer.GetComponent<Renderer>().sharedMaterial;if(mat.HasProperty("_EmissionColor")){mat.EnableKeyword("_EMISSION");mat.SetColor("_EmissionColor",new Color(.03f,.35f,.6f)*1.6f);}
        var light=shimmer.AddComponent<Light>();light.type=LightType.Point;light.color=new Color(.2f,.65f,1f);light.range=8;light.intensity=1.8f;light.shadows=LightShadows.None;
        var prompt=room.Label(exit?"RETURN TO BAZAAR\nE · Exit lounge":"CASINO LOUNGE\nE · Enter",new Vector3(0,5.05f,0),3.2f,new Vector2(7,1.5f),Quaternion.identity,go.transform);
        prompt.gameObject.AddComponent<CasinoBillboard>();
        return door;
    }
    public string GetContextString(Interactor actor)=>CasinoText.Get(IsExit?"Return to Bazaar":"Enter Casino Lounge");
    /// <summary>
    /// A door can be used only while the plugin reports being in the Bazaar and the lounge still
    /// exists.
    /// </summary>
    public Interactability GetInteractability(Interactor actor)=>CasinoPlugin.InBazaar&&Room?Interactability.Available:Interactability.Disabled;
    public void OnInteractionBegin(Interactor actor)=>CasinoPlugin.Instance?.UseLoungeDoor(actor,this);
    public bool ShouldIgnoreSpherecastForInteractibility(Interactor actor)=>false;
    public bool ShouldShowOnScanner()=>true;
    public bool ShouldProximityHighlight()=>true;
}
internal sealed class CasinoBillboard:MonoBehaviour
{
    /// <summary>
    /// Uses the scene camera of the first camera rig with a local viewer, falling back to
    /// Camera.main. CasinoLighting checks against this same camera.
    /// </summary>
    internal static Camera ViewCamera=>CameraRigController.readOnlyInstancesList.FirstOrDefault(r=>r&&r.localUserViewer!=null&&r.sceneCam)?.sceneCam??Camera.main;
    /// <summary>
    /// Copying the camera's rotation keeps the text plane parallel to the view, so it always reads
    /// upright.
    /// </summary>
    void LateUpdate(){var c=ViewCamera;if(c)transform.rotation=c.transform.rotation;}
}
