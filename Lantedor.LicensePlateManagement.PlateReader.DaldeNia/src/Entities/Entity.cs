using System;

namespace Lantedor.LicensePlateManagement.PlateReader.DaldeNia.Entities
{
  /// <summary>
  /// This class represents a an abstract entity.
  /// </summary>
  public abstract class Entity : IDisposable
  {
    /// <summary>
    /// Gets the entity number of this entity.
    /// </summary>
    public int EntityNbr
    {
      get;
      private set;
    }

    #region Constructors

    /// <summary>
    /// The constructor that automatically set a new number to the entity.
    /// </summary>
    protected Entity(int entityNumber)
    {
      EntityNbr = entityNumber;
    }

    #region IDisposable Members

    /// <summary>
    /// This method is called after we are not referencing camera anymore.
    /// </summary>
    public virtual void Dispose()
    {
    }

    #endregion // IDisposable Members

    #endregion
  }
}
