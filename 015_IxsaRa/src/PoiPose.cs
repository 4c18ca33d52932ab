/*
 * Networked transform holding a role, which defaults to "Default", and synced black and white
 * lists with an override flag. The properties are created and added before the base Awake runs,
 * and their change callbacks do nothing.
 */
using System.Collections.Generic;
using TelneMex;
using UnityEngine;

public class PoiPose : NetworkLocalTransformObject
{
    internal NetworkProperty<string> role;
    internal NetworkProperty<bool> overrideBlackWhitelists;
    internal NetworkProperty<List<string>> blacklist;
    internal NetworkProperty<List<string>> whitelist;

    protected override void Awake()
    {
        role = new(value => { }, "Default");
        overrideBlackWhitelists = new(value => { });
        blacklist = new(value => { });
        whitelist = new(value => { });

        AddProperty("role", role);
        AddProperty("overrideBlackWhitelists", overrideBlackWhitelists);
        AddProperty("blacklist", blacklist);
        AddProperty("whitelist", whitelist);

        base.Awake();
    }
}
