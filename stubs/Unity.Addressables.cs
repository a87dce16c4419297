// Stand-in for Unity's Addressables (UnityEngine.AddressableAssets, UnityEngine.ResourceManagement):
// a load succeeds with the asset the host registered under its key and fails for any other key.
using System;
using System.Collections.Generic;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.ResourceManagement.AsyncOperations {
    public enum AsyncOperationStatus { None, Succeeded, Failed }

    public struct AsyncOperationHandle<TObject> {
        internal sealed class Operation {
            internal AsyncOperationStatus status; internal TObject result; internal bool released;
        }
        internal Operation operation;
        public AsyncOperationStatus Status => operation?.status ?? AsyncOperationStatus.None;
        public TObject Result => operation == null ? default : operation.result;
        public bool IsDone => operation != null && operation.status != AsyncOperationStatus.None;
        public bool IsValid() => operation != null && !operation.released;
        /// <summary>Loads finish at once, so a handler added later runs straight away.</summary>
        public event Action<AsyncOperationHandle<TObject>> Completed { add { if (IsDone) value(this); } remove { } }
    }
}

namespace UnityEngine.AddressableAssets {
    public class AssetReference {
        public AssetReference(string guid) { RuntimeKey = guid; }
        public object RuntimeKey { get; }
        public bool RuntimeKeyIsValid() => RuntimeKey is string key && key.Length > 0;
    }
    public class AssetReferenceT<TObject> : AssetReference where TObject : Object { public AssetReferenceT(string guid) : base(guid) { } }

    public static class Addressables {
        static readonly Dictionary<object, Object> assets = new Dictionary<object, Object>();
        /// <summary>Stand-in only: the host registers what the game's catalog would serve.</summary>
        public static void Register(object key, Object asset) => assets[key] = asset;
        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key) {
            var operation = new AsyncOperationHandle<TObject>.Operation { status = AsyncOperationStatus.Failed };
            if (key != null && assets.TryGetValue(key, out var asset) && asset is TObject found) { operation.status = AsyncOperationStatus.Succeeded; operation.result = found; }
            return new AsyncOperationHandle<TObject> { operation = operation };
        }
        public static void Release<TObject>(AsyncOperationHandle<TObject> handle) { if (handle.operation != null) handle.operation.released = true; }
    }
}
