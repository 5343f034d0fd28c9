// Stand-in for ModelReplacementAPI: suit names registered with their replacement types, and the
// base class that gives a player wearing such a suit the replacement's model.
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace ModelReplacement
{
    public static class ModelReplacementAPI
    {
        public static readonly Dictionary<string, Type> RegisteredSuits = new Dictionary<string, Type>();

        public static void RegisterSuitModelReplacement(string suitNameToReplace, Type type)
        {
            RegisteredSuits[suitNameToReplace] = type;
        }

        // The game calls this when a player puts on a suit: a registered suit's type replaces the
        // player's earlier replacement, any other suit takes it off.
        internal static void SuitChanged(PlayerControllerB player, string suit)
        {
            UnityEngine.Object.Destroy(player.GetComponent<BodyReplacementBase>());
            if (RegisteredSuits.TryGetValue(suit, out Type type)) player.gameObject.AddComponent(type);
        }
    }

    public abstract class BodyReplacementBase : MonoBehaviour
    {
        public PlayerControllerB controller;
        public GameObject replacementModel;

        protected abstract GameObject LoadAssetsAndReturnModel();

        protected virtual void AddModelScripts() { }

        private void Awake()
        {
            controller = GetComponent<PlayerControllerB>();
            GameObject model = LoadAssetsAndReturnModel();
            if (model == null) return;
            replacementModel = Instantiate(model, transform);
            AddModelScripts();
        }

        private void OnDestroy()
        {
            Destroy(replacementModel);
        }
    }
}
