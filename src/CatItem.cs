namespace PeakCats
{
    // The picked-up cat is a real Item: it can only be used while held,
    // and a stray can't be interacted with.
    internal class CatItem : Item
    {
        /// <summary>
        /// Using the cat needs it in hand, not on the ground or in a backpack. A stray refuses
        /// interaction entirely.
        /// </summary>
        public override bool CanUsePrimary() => itemState == ItemState.Held && base.CanUsePrimary();
        public override bool CanUseSecondary() => itemState == ItemState.Held && base.CanUseSecondary();
        public override bool IsInteractible(Character interactor) => !CatData.Stray(data) && base.IsInteractible(interactor);
    }
}
