/*
 * The model of a security system device: its arming mode and readiness, the operations and
 * function buttons it offers, the flags of what it has, and the callbacks through which arming
 * requests and function-button presses reach the driver.
 */
using System;
using System.Collections.Generic;

namespace SOLNOTEC.BaseClass.EntityModel
{
    public enum SOLNOTECSecuritySystemArmingMode { Disarmed, Stay, Away }

    public enum SOLNOTECSecuritySystemArmingOperation { Disarm, Away, Stay, StayWithoutEntryDelay, StayWithEntryDelay, Custom }

    public enum SOLNOTECSecuritySystemFunctionButtonIcon { Police, Fire, Ambulance }

    public class SOLNOTECSecuritySystemFunctionButton
    {
        public string Label;
        public SOLNOTECSecuritySystemFunctionButtonIcon Icon;
    }

    public class SOLNOTECSecuritySystem
    {
        public Action<SOLNOTECSecuritySystemArmingOperation, string?> onSetArmingMode;
        public Action<string> onTriggerFunctionButton;

        public volatile SOLNOTECSecuritySystemArmingMode armingMode;
        public List<SOLNOTECSecuritySystemArmingOperation> supportedArmingOperations = new();
        public volatile bool isReady;

        public bool hasCustomArmingMode;
        public bool hasSetCustomArmingMode;
        public bool hasEmulatedIndicatorLights;
        public bool hasIsEntryDelayActive;
        public bool hasIsExitDelayActive;
        public bool hasIsPowerFailure;
        public bool hasIsTelcoFailure;
        /// <summary>
        /// The function buttons the host shows, by key.
        /// </summary>
        public readonly Dictionary<string, SOLNOTECSecuritySystemFunctionButton> emulatedFunctionButtons = new();
    }

    public class SOLNOTECSecuritySystemAreaContainer
    {
        public bool hasAreas;
        public bool hasSetArmingMode;
        public bool hasSetCustomArmingMode;
    }

    public class SOLNOTECSecuritySystemCapabilities
    {
        public readonly SOLNOTECSecuritySystem securitySystem = new();
        public readonly SOLNOTECSecuritySystemAreaContainer securitySystemAreaContainer = new();
    }

    public class SOLNOTECSecuritySystemDevice : SOLNOTECBaseDevice
    {
        public readonly SOLNOTECSecuritySystemCapabilities Capabilities = new();
    }
}
