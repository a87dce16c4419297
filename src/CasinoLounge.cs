/*
 * Finds a place in the Bazaar for an entrance portal and a large enclosed lounge, then builds the
 * lounge from coloured cubes, lights, labels and game machines under one root. TrySpawn first
 * validates a portal on the ground at one of the layout candidates. It then searches a short list
 * of positions for a lounge volume that touches no world geometry and stays inside the map zones.
 * Create builds the room and its two doors. The room's transform is the frame for all layout
 * values, so Contains, Arrival and the table helpers all convert through it.
 */
using System.Collections.Generic; using System.Linq; using RoR2; using TMPro; using UnityEngine; using UnityEngine.Rendering;
namespace BazaarCasino;
internal sealed class CasinoLounge:MonoBehaviour
{
    internal CasinoLoungeDoor Entrance,Exit; internal WorldCaseMachine Cache; internal readonly List<WorldSlotMachine> Slots=new List<WorldSlotMachine>(); readonly List<Material> materials=new List<Material>(); internal WorldCrabRace Race;
    TMP_FontAsset font;
    internal static string Diagnostic;
    internal static CasinoLounge TrySpawn()
    {
        // doorAnchor is a fixed world point, and forward and right form a horizontal basis from
        // the entrance layout's side vector. The lounge faces back along forward.
        var doorAnchor=new Vector3(-123.7f,-23.34f,-43.23f);var forward=new Vector3(BazaarEntranceLayout.SideX,0f,BazaarEntranceLayout.SideZ);var right=new Vector3(-BazaarEntranceLayout.SideZ,0f,BazaarEntranceLayout.SideX);
        var rotation=Quaternion.LookRotation(-forward);
        var purchases=Object.FindObjectsOfType<PurchaseInteraction>();
        var validated=Vector3.zero;
        var alcoveFound=false;
        var alcoveRotation=Quaternion.LookRotation(-forward);
        foreach(var candidate in BazaarEntranceLayout.Candidates())
        {
            var portal=new Vector3(candidate.x,BazaarEntranceLayout.ProbeY,candidate.z);
            // A candidate is dropped when no world floor lies within 18 units below a point 8
            // above the probe height, or when the floor is steeper than a normal y of 0.7.
            if(!Physics.Raycast(portal+Vector3.up*8f,Vector3.down,out var floorHit,18f,LayerIndex.world.mask,QueryTriggerInteraction.Ignore)||floorHit.normal.y<.7f)continue;
            portal=floorHit.point+Vector3.up*.08f;
            // The portal must also lie inside the entrance area and be at least 4 units from every
            // purchasable. It needs a clear doorway box above it and a flat, unobstructed landing
            // 2.5 units along forward, which is the spot ReturnPosition later uses.
            if(!BazaarEntranceLayout.Contains(portal.x,portal.z)||
               purchases.Any(s=>Vector3.Distance(s.transform.position,portal)<4f)||
               Physics.CheckBox(portal+Vector3.up*2.5f,new Vector3(1.7f,2.2f,.6f),alcoveRotation,LayerIndex.world.mask,QueryTriggerInteraction.Ignore)||
               !Physics.Raycast(portal+forward*2.5f+Vector3.up*5f,Vector3.down,out var arrivalHit,12f,LayerIndex.world.mask,QueryTriggerInteraction.Ignore)||
               arrivalHit.normal.y<.7f||
               Physics.CheckBox(arrivalHit.point+Vector3.up*1.48f,new Vector3(.8f,1.25f,.8f),alcoveRotation,LayerIndex.world.mask,QueryTriggerInteraction.Ignore))continue;
            validated=portal;alcoveFound=true;break;
        }
        if(!alcoveFound)
        {
            // Without an alcove the lounge is not built at all; Diagnostic only records the
            // reason.
            Diagnostic="Far-wall entrance alcove is blocked; retrying near (-147.46, -23.46), with no aisle fallback.";
            return null;
        }
        var mapZones=Object.FindObjectsOfType<MapZone>().Where(z=>z&&z.isActiveAndEnabled).ToArray();

        // Nine placements are tried, all 18 units right of the anchor: highest first, and nearest
        // first within each height. The first clear one wins.
        foreach(float y in new[]{84f,78f,72f})foreach(float dist in new[]{32f,44f,56f})
        {
            var p=doorAnchor+right*18f+forward*dist+Vector3.up*y;
            // A half-height of 8.75 centred 7.75 above p spans from 1 below p to 16.5 above it,
            // roughly the floor-to-ceiling extent.
            if(Physics.CheckBox(p+Vector3.up*7.75f,new Vector3(30.5f,8.75f,30.5f),rotation,LayerIndex.world.mask,QueryTriggerInteraction.Ignore))continue;
            // Eighteen sample points must pass: a 3 by 3 grid over the footprint's corners, edge
            // midpoints and centre, each at 1 below and 17 above floor level. Every point must lie
            // inside every out-of-bounds zone and outside every trigger-enter zone.
            bool clear=true;foreach(float left in new[]{-30.5f,0f,30.5f})foreach(float depth in new[]{-30.5f,0f,30.5f})foreach(float vertical in new[]{-1f,17f})
            {
                var world=p+rotation*new Vector3(left,vertical,depth);
                foreach(var zone in mapZones)
                {
                    if(zone.IsOutOfBoundsMapZone()&&!zone.IsPointInsideMapZone(world))clear=false;
                    if(zone.triggerType==MapZone.TriggerType.TriggerEnter&&zone.IsPointInsideMapZone(world))clear=false;
                }
            }
            if(clear)
            {
                Diagnostic="Lounge at "+p+"; fixed far-wall entrance at "+validated;
                return Create(p,rotation,validated,alcoveRotation);
            }
        }
        Diagnostic="No clear lounge volume inside the Bazaar map bounds.";
        return null;
    }
    internal static CasinoLounge Create(Vector3 position,Quaternion rotation,Vector3 doorPosition,Quaternion doorRotation)
    {
        // The root exists before the try, so a failure while building any child destroys the whole
        // partial lounge and then rethrows.
        var go=new GameObject("BazaarCasinoLounge");go.transform.SetPositionAndRotation(position,rotation);
        try
        {
            var room=go.AddComponent<CasinoLounge>();room.Build();
            // The entrance is placed in world space at the validated portal, then parented with
            // world position kept. It stays at the alcove while being destroyed with the lounge.
            room.Entrance=CasinoLoungeDoor.Create(room,false,doorPosition,doorRotation);room.Entrance.transform.SetParent(go.transform,true);
            room.Exit=CasinoLoungeDoor.Create(room,true,go.transform.TransformPoint(new Vector3(0f,0f,LoungeLayout.DoorZ)),rotation);room.Exit.transform.SetParent(go.transform,true);
            return room;
        }
        catch{Object.Destroy(go);throw;}
    }
    internal Vector3 TablePosition(TableKind kind)
    {var s=LoungeLayout.Table(kind);return transform.TransformPoint(new Vector3(s.x,.08f,s.z));}
    internal Quaternion TableRotation=>transform.rotation*Quaternion.Euler(0f,90f,0f);
    internal Vector3 Arrival=>transform.TransformPoint(new Vector3(0,.08f,LoungeLayout.ArrivalZ));
    internal bool Contains(Vector3 world)
    {var p=transform.InverseTransformPoint(world);return LoungeLayout.Contains(p.x,p.y,p.z);}
    internal Vector3 ReturnPosition()
    {
        // Prefer the walkable alcove floor below the portal; fall back to the portal itself
        // if no floor collider is found.
        var a=Entrance.transform;
        // The door faces opposite forward, so stepping back 2.5 along its forward lands on the
        // same spot TrySpawn checked as the arrival floor.
        if(!Physics.Raycast(a.position-a.forward*2.5f+Vector3.up*5f,Vector3.down,out var hit,12f,LayerIndex.world.mask,QueryTriggerInteraction.Ignore))return a.position;
        return hit.point+Vector3.up*.08f;
    }
    private void Build()
    {
        CasinoLighting.Create(this);
        // Borrows the font of the first loaded TextMeshProUGUI that has one; when none exists,
        // Label leaves the TextMeshPro default.
        font=Resources.FindObjectsOfTypeAll<TextMeshProUGUI>().FirstOrDefault(t=>t&&t.font)?.font;
        var dark=new Color(.095f,.15f,.21f);var gold=new Color(.9f,.69f,.28f);var trim=new Color(.09f,.28f,.39f);
        // Shell and art-deco transitions.
        Cube("LoungeFloor",new Vector3(0,-.5f,0),new Vector3(LoungeLayout.Width,1,LoungeLayout.Depth),dark,true);
        Cube("Ceiling",new Vector3(0,16.5f,0),new Vector3(LoungeLayout.Width,1,LoungeLayout.Depth),dark,true);
        foreach(int side in new[]{-1,1})
        {
            Cube("SideWall",new Vector3(side*LoungeLayout.Width/2f,8,0),new Vector3(.5f,LoungeLayout.Height,LoungeLayout.Depth),dark,true);
            Cube("EndWall",new Vector3(0,8,side*LoungeLayout.Depth/2f),new Vector3(LoungeLayout.Width,LoungeLayout.Height,.5f),dark,true);
            Cube("GoldWallBand",new Vector3(side*29.7f,1.5f,0),new Vector3(.12f,.12f,59f),gold,false);
            Cube("GoldEndBand",new Vector3(0,1.5f,side*29.7f),new Vector3(59f,.12f,.12f),gold,false);
        }
        Cube("EntranceCarpet",new Vector3(0,.012f,-16),new Vector3(12,.024f,26),new Color(.06f,.32f,.3f),false);
        foreach(float x in new[]{-9f,9f})Cube("SpectatorWalkway",new Vector3(x,.014f,10),new Vector3(3,.028f,33),new Color(.05f,.25f,.24f),false);
        // Eight pillars stand here, four along each side, each with a point light.
        foreach(float x in new[]{-27f,27f})foreach(float z in new[]{-24f,-9f,6f,21f})
        {
            Cube("LunarPillar",new Vector3(x,7,z),new Vector3(.8f,14,.8f),trim,false);
            Cube("PillarCap",new Vector3(x,14,z),new Vector3(1.3f,.3f,1.3f),gold,false);
            var wall=Cube("WallLight",new Vector3(x,7,z),new Vector3(.5f,.8f,.5f),gold,false).AddComponent<Light>();
            wall.type=LightType.Point;wall.range=22;wall.intensity=2.5f;wall.color=new Color(.78f,.87f,1);wall.shadows=LightShadows.None;
        }
        foreach(var p in new[]{new Vector3(-15,11,-12),new Vector3(15,11,-12),new Vector3(0,12,-20),new Vector3(-16,11,14),new Vector3(16,11,14)})
        {
            var fixture=Cube("CasinoChandelier",p,new Vector3(3.5f,.2f,3.5f),gold,false);
            Cube("ChandelierSuspension",new Vector3(p.x,13.5f,p.z),new Vector3(.12f,5,.12f),gold,false);
            var light=fixture.AddComponent<Light>();light.type=LightType.Point;light.range=25;light.intensity=3f;light.color=new Color(1,.87f,.66f);light.shadows=LightShadows.None;
        }
        Label("CASINO LOUNGE",new Vector3(0,10,29.65f),10,new Vector2(30,3),Quaternion.identity);
        // Three slot machines are placed at x -27.5 and z -3, 3 and 9, each turned a quarter turn
        // about the vertical.
        for(int i=0;i<3;i++)
        {
            var slot=WorldSlotMachine.Create(this,i,new Vector3(-27.5f,0,-3+i*6));slot.transform.localRotation=Quaternion.Euler(0,-90,0);Slots.Add(slot);
        }
        Cache=WorldCaseMachine.Create(this);
        Cube("BrokerCounter",new Vector3(-21,.65f,-25.7f),new Vector3(2.8f,1.3f,1.1f),trim,true);
        foreach(float z in new[]{2f,10f,18f}){Cube("LoungeBench",new Vector3(26,.5f,z),new Vector3(3,1,4),trim,true);Cube("BenchBack",new Vector3(27,1.1f,z),new Vector3(.4f,1.7f,4f),gold,true);}
        Race=WorldCrabRace.Create(this);
    }
    internal GameObject Cube(string name,Vector3 position,Vector3 size,Color color,bool solid,Transform parent=null)
    {
        var go=GameObject.CreatePrimitive(PrimitiveType.Cube);go.name=name;go.transform.SetParent(parent?parent:transform,false);
        go.transform.localPosition=position;go.transform.localScale=size;
        // Solid cubes go on the world layer, which the spawn probes and floor raycasts test
        // against, while the others lose their collider. The collider is disabled first because
        // Destroy only takes effect at the end of the frame.
        go.layer=solid?LayerIndex.world.intVal:LayerIndex.defaultLayer.intVal;if(!solid){var c=go.GetComponent<Collider>();c.enabled=false;Object.Destroy(c);}
        // Each cube gets its own copy of the primitive's material, so colouring one leaves the
        // others unchanged. The copy is recorded so OnDestroy can free it.
        var renderer=go.GetComponent<Renderer>();var mat=new Material(renderer.sharedMaterial);mat.color=color;
        // Where the shader has an emission property, the cube glows at 45% of its base colour.
        if(mat.HasProperty("_EmissionColor")){mat.EnableKeyword("_EMISSION");mat.SetColor("_EmissionColor",color*.45f);}
        renderer.sharedMaterial=mat;materials.Add(mat);return go;
    }
    internal TextMeshPro Label(string text,Vector3 position,float size,Vector2 bounds,Quaternion rotation,Transform parent=null)
    {
        var go=new GameObject("LoungeSign");go.transform.SetParent(parent?parent:transform,false);go.transform.localPosition=position;go.transform.localRotation=rotation;
        var label=go.AddComponent<TextMeshPro>();if(font)label.font=font;CasinoText.Bind(label);label.text=text;label.color=new Color(.95f,.77f,.35f);label.fontSize=size;
        label.alignment=TextAlignmentOptions.Center;label.rectTransform.sizeDelta=bounds;return label;
    }
    /// <summary>
    /// Only the materials are freed here; Unity destroys the child objects along with the root.
    /// </summary>
    void OnDestroy(){foreach(var m in materials)if(m)Object.Destroy(m);}
}
