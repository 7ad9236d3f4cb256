// Stand-in for the game's own assembly (RoR2, RoR2.UI), which cannot run here. Plain components with
// the fields the plugin reads, and the instance lists it walks, kept by Awake and OnDestroy.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;

namespace RoR2
{
    public static class InstanceTracker
    {
        private static class Store<T>
        {
            internal static readonly List<T> Instances = new List<T>();
        }

        public static List<T> GetInstancesList<T>() where T : Component => Store<T>.Instances;
    }

    /// <summary>Lists itself with the InstanceTracker while it lives.</summary>
    public abstract class TrackedBehaviour<T> : MonoBehaviour where T : TrackedBehaviour<T>
    {
        /// <summary>
        /// Listing starts at Awake and ends at OnDestroy, so a disabled component stays in the list
        /// in this stub, unlike the game, where tracked components such as PurchaseInteraction join
        /// the InstanceTracker list in OnEnable and leave it in OnDisable.
        /// </summary>
        protected void Awake()
        {
            InstanceTracker.GetInstancesList<T>().Add((T)this);
        }

        protected void OnDestroy()
        {
            InstanceTracker.GetInstancesList<T>().Remove((T)this);
        }
    }

    public enum Interactability
    {
        Disabled,
        ConditionsNotMet,
        Available
    }

    public sealed class PurchaseInteraction : TrackedBehaviour<PurchaseInteraction>
    {
        public string contextToken;
        public bool available = true;
        public bool isShrine;
        public GameObject lockGameObject;
    }

    public sealed class GenericInteraction : TrackedBehaviour<GenericInteraction>
    {
        public string contextToken;
        public Interactability interactability = Interactability.Available;
    }

    public sealed class PickupPickerController : TrackedBehaviour<PickupPickerController>
    {
    }

    public sealed class TimedChestController : TrackedBehaviour<TimedChestController>
    {
        public bool opened;

        public Interactability GetInteractability(Interactor activator) => opened ? Interactability.Disabled : Interactability.Available;
    }

    /// <summary>Is its type's instance while it lives.</summary>
    public abstract class SingleBehaviour<T> : MonoBehaviour where T : SingleBehaviour<T>
    {
        public static T instance { get; private set; }

        protected void Awake()
        {
            instance = (T)this;
        }

        protected void OnDestroy()
        {
            if (instance == this)
                instance = null;
        }
    }

    public sealed class TeleporterInteraction : SingleBehaviour<TeleporterInteraction>
    {
    }

    public sealed class Run : SingleBehaviour<Run>
    {
    }

    public sealed class ShopTerminalBehavior : MonoBehaviour
    {
        public bool NetworkhasBeenPurchased;
        public MultiShopController serverMultiShopController;
    }

    public sealed class MultiShopController : MonoBehaviour
    {
    }

    public sealed class OptionChestBehavior : MonoBehaviour
    {
    }

    public sealed class ChestBehavior : MonoBehaviour
    {
    }

    public sealed class ScrapperController : MonoBehaviour
    {
    }

    public sealed class Interactor : MonoBehaviour
    {
    }

    public sealed class CameraRigController : MonoBehaviour
    {
        public Camera sceneCam;
        public Camera uiCam;
    }
}

namespace RoR2.UI
{
    public sealed class HUD : MonoBehaviour
    {
        private static readonly List<HUD> Instances = new List<HUD>();
        public static readonly ReadOnlyCollection<HUD> readOnlyInstanceList = Instances.AsReadOnly();
        public GameObject targetBodyObject;
        public GameObject scoreboardPanel;
        public CameraRigController cameraRigController;
        public GameObject gameModeUiInstance;
        public Transform gameModeUiRoot;

        private void Awake()
        {
            Instances.Add(this);
        }

        private void OnDestroy()
        {
            Instances.Remove(this);
        }
    }

    public sealed class DifficultyBarController : MonoBehaviour
    {
    }
}
