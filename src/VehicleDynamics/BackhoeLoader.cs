/*
 * Coordinates a machine that has both a front loader arm and a rear backhoe arm, letting only the
 * arm on the occupied seat side work. CreateIfBackhoeLoader builds the coordinator only when both
 * arm components are present; the constructor finds the two cargo anchor points and disables the
 * backhoe. SetSeatPosition then swaps which arm is enabled and moves the cargo from one anchor to
 * the other. The anchors are ordered by their forward distance along the vehicle, so index 0 is
 * the front one.
 */
using UnityEngine;
using System;


namespace VehicleDynamics
{
    public class BackhoeLoader : IBackhoeLoader
    {
        /// <summary>
        /// Starts at front, matching the constructor disabling the rear arm.
        /// </summary>
        BackhoeLoader.SeatPositionType seatPosition = SeatPositionType.front;
        IWheelLoader frontArm;
        IExcavatorBackhoe backArm;
        CargoAnchorSwitcher frontCargoAnchor;
        CargoAnchorSwitcher backCargoAnchor;
        CargoManager cargoManager;
        Vehicle vehicle;

        /// <summary>
        /// Returns null unless the vehicle has both a wheel loader and an excavator backhoe
        /// component.
        /// </summary>
        public static BackhoeLoader CreateIfBackhoeLoader(Vehicle v)
        {
            IWheelLoader loader = v.GetInteriorComponent<IWheelLoader>();
            IExcavatorBackhoe backhoe = v.GetInteriorComponent<IExcavatorBackhoe>();

            if (loader != null && backhoe != null) return new BackhoeLoader(v, loader, backhoe);

            return null;
        }

        private BackhoeLoader(Vehicle v, IWheelLoader frontArm, IExcavatorBackhoe backArm)
        {
            vehicle = v;
            this.frontArm = frontArm;
            this.backArm = backArm;
            cargoManager = v.GetComponentInChildren<CargoManager>();
            FindCargoAndAnchors(v);
            // Only the rear arm is touched here; the front arm keeps whatever enabled state it
            // already had.
            backArm.Enabled = false;
        }

        /// <summary>
        /// Expects at least two CargoAnchorSwitcher children; only the first two after sorting are
        /// used.
        /// </summary>
        private void FindCargoAndAnchors(Vehicle v)
        {
            cargoManager = v.GetComponentInChildren<CargoManager>();
            var anchors = v.GetComponentsInChildren<CargoAnchorSwitcher>();
            Array.Sort(anchors, SortCargoAnchorSwitcher);
            frontCargoAnchor = anchors[0];
            backCargoAnchor = anchors[1];
        }

        /// <summary>
        /// Orders anchors by their z in the vehicle's local space, largest first, so the most
        /// forward anchor sorts to index 0.
        /// </summary>
        private int SortCargoAnchorSwitcher(CargoAnchorSwitcher a, CargoAnchorSwitcher b)
        {
            float relPosA = vehicle.transform.InverseTransformPoint(a.transform.position).z;
            float relPosB = vehicle.transform.InverseTransformPoint(b.transform.position).z;

            if (relPosA > relPosB) return -1;

            return 1;
        }

        public enum SeatPositionType { front, back };
        public BackhoeLoader.SeatPositionType SeatPosition => seatPosition;

        /// <summary>
        /// Does nothing when the seat is already at position, so the cargo is never re-anchored to
        /// the same point.
        /// </summary>
        public void SetSeatPosition(BackhoeLoader.SeatPositionType position)
        {
            if (seatPosition != position)
            {
                switch (position)
                {
                    case SeatPositionType.front:
                        frontArm.ArmEnabled = true;
                        backArm.Enabled = false;
                        SetFrontCargoAnchor();
                        break;
                    case SeatPositionType.back:
                        frontArm.ArmEnabled = false;
                        backArm.Enabled = true;
                        SetBackCargoAnchor();
                        break;
                }

                seatPosition = position;
            }
        }

        void SetFrontCargoAnchor()
        {
            SwitchCargoAnchor(frontCargoAnchor, backCargoAnchor);
        }
        void SetBackCargoAnchor()
        {
            SwitchCargoAnchor(backCargoAnchor, frontCargoAnchor);
        }

        /// <summary>
        /// Releases the old anchor before anchoring the new one, both against the same cargo
        /// manager.
        /// </summary>
        void SwitchCargoAnchor(CargoAnchorSwitcher newAnchor, CargoAnchorSwitcher anchorToBeReleased)
        {
            anchorToBeReleased.Release(cargoManager);
            newAnchor.Anchor(cargoManager);
        }

    }
}
