/*
 * Wraps a sequence of cookbooks so that a set of batches can be passed as one object.
 */
using System.Collections.Generic;

namespace QualaZo.Tools.Cuistot.Domain.Models
{
    public class CookbooksModel
    {
        #region Properties

        public IEnumerable<CookbookModel> Cookbooks { get; set; }

        #endregion Properties
    }
}
