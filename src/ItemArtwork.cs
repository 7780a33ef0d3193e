/*
 * Puts an item's pickup icon on a UI Image. It uses the sprite already on the ItemDef when there
 * is one, and otherwise an Addressables load cached by item name. Every image showing the same
 * item shares one handle, and handles stay loaded until Release frees them all.
 */
using RoR2;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.UI;

namespace BetterQueue;

internal static class ItemArtwork
{
    private static readonly Dictionary<string, AsyncOperationHandle<Sprite>> images = new Dictionary<string, AsyncOperationHandle<Sprite>>();
    private static readonly Dictionary<Image, string> waiting = new Dictionary<Image, string>();

    internal static void Assign(Image target, ItemDef item)
    {
        waiting.Remove(target);
        if (!item)
        {
            target.enabled = false;
            return;
        }

        if (item.pickupIconSprite)
        {
            target.sprite = item.pickupIconSprite;
            target.enabled = true;
            return;
        }

        AssetReferenceT<Sprite> reference = item.pickupIconSpriteReference;
        if (reference == null || !reference.RuntimeKeyIsValid())
        {
            target.enabled = false;
            return;
        }

        // The first request for an item starts its load; later requests for the same item reuse
        // that handle, whether or not it has finished.
        if (!images.TryGetValue(item.name, out AsyncOperationHandle<Sprite> handle))
        {
            handle = Addressables.LoadAssetAsync<Sprite>(reference.RuntimeKey);
            images[item.name] = handle;
        }

        if (handle.IsDone)
        {
            target.sprite = handle.Result;
            target.enabled = target.sprite;
            return;
        }

        // The image stays hidden until loading ends, and the callback skips images destroyed or
        // given another item in the meantime. A failed load leaves the image hidden with no sprite.
        target.enabled = false;
        waiting[target] = item.name;
        handle.Completed += loaded =>
        {
            if (target && waiting.TryGetValue(target, out string wanted) && wanted == item.name)
            {
                waiting.Remove(target);
                target.sprite = loaded.Status == AsyncOperationStatus.Succeeded ? loaded.Result : null;
                target.enabled = target.sprite;
            }
        };
    }

    internal static void Release()
    {
        foreach (AsyncOperationHandle<Sprite> image in images.Values)
        {
            if (image.IsValid()) { Addressables.Release(image); }
        }
        // Because the cache is emptied, a later Assign starts a fresh load.
        images.Clear();
        waiting.Clear();
    }
}
