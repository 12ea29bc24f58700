/*
 * Abstract base for registry features; its constructor calls SetDefaults, which runs before the
 * derived class's constructor body.
 */
namespace MellaTor.IdVaultCore.Features
{
    public abstract class IdVaultFeature : IProductFeature
    {
        public abstract bool Enabled
        { get; }

        public abstract byte[] FeatureData
        { get; set;}

        public abstract void SetDefaults();

        protected IdVaultFeature()
        {
            SetDefaults();
        }

        public virtual string Name
        {
            get { return "Protection Suite Feature"; }
        }
    }
}
