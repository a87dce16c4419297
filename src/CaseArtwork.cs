/*
 * Shows an item's pickup icon on a UI Image, using the item's own sprite when it has one and
 * otherwise loading it through Addressables. Load handles are cached by item name, so each icon
 * loads once, and they stay held until Release frees them and empties the cache.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.UI;

namespace BazaarCasino;

internal static class CaseArtwork {
    static readonly Dictionary<string, AsyncOperationHandle<Sprite>> images = [];

    internal static void Assign(Image target, ItemDef item) {
        if (!item) { target.enabled = false; return; }
        if (item.pickupIconSprite) { target.sprite = item.pickupIconSprite; target.enabled = true; return; }
        AssetReferenceT<Sprite> reference = item.pickupIconSpriteReference;
        if (reference is null || !reference.RuntimeKeyIsValid()) { target.enabled = false; return; }
        if (!images.TryGetValue(item.name, out AsyncOperationHandle<Sprite> handle))
            images[item.name] = handle = Addressables.LoadAssetAsync<Sprite>(reference.RuntimeKey);
        // A finished load fills the image at once, and the image shows only if the result is a
        // sprite. A pending load hides the image until the callback fills it, and the callback
        // checks that the image still exists.
        if (handle.IsDone) { target.sprite = handle.Result; target.enabled = target.sprite; return; }
        target.enabled = false;
        handle.Completed += loaded => {
            if (target) { target.sprite = loaded.Status == AsyncOperationStatus.Succeeded ? loaded.Result : null; target.enabled = target.sprite; }
        };
    }

    internal static void Release() {
        foreach (AsyncOperationHandle<Sprite> handle in images.Values)
            if (handle.IsValid()) Addressables.Release(handle);
        images.Clear();
    }
}
