/*
 * Marks a cookbook as active in the database when a cookbook activation notification arrives
 * through MediatR. Handle builds a database context, loads the one cookbook row whose id equals
 * the notification's EntityId, sets its Active flag and saves, disposing the context before
 * returning.
 */
namespace QualaZo.Tools.Cuistot.Infrastructure.Persistence.Handlers.Cookbook
{
    using QualaZo.Tools.Cuistot.Application.Notifications.Cookbook;
    using QualaZo.Tools.Cuistot.Common.Enumerations;
    using QualaZo.Tools.Cuistot.Common.Exceptions;
    using QualaZo.Tools.Cuistot.Infrastructure.Persistence.Interfaces;
    using MediatR;
    using Microsoft.EntityFrameworkCore;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Handles recording of cookbook activation.
    /// </summary>
    public class CookbookActivatedNotificationHandler: INotificationHandler<CookbookActivatedNotification>
    {
        /// <summary>
        /// Supplies a database context for each Handle call; nothing else is kept between
        /// notifications.
        /// </summary>
        private readonly IDatabaseContextProvider m_databaseContextProvider;

        /// <summary>
        /// Creates a new instance of <see cref="CookbookActivatedNotificationHandler"/>.
        /// </summary>
        public CookbookActivatedNotificationHandler(
            IDatabaseContextProvider databaseContextProvider)
        {
            m_databaseContextProvider = databaseContextProvider;
        }

        ///<inheritdoc/>
        public async Task Handle(CookbookActivatedNotification notification, CancellationToken cancellationToken)
        {
            using (var dbContext = m_databaseContextProvider.BuildContext())
            {
                // SingleOrDefaultAsync yields null when no row matches and throws if the id
                // matches more than one row.
                var currentCookbook = await dbContext.CookbookEntities
                    .Where(cookbook => cookbook.CookbookId == notification.EntityId)
                    .SingleOrDefaultAsync(cancellationToken)
                    .ConfigureAwait(false);

                if (currentCookbook is null)
                {
                    // An unknown cookbook id is reported as an instruction logic error, with the
                    // notification attached for context.
                    throw new ApiErrorException(ApiErrorType.InstructionLogicError, "Failed to update cookbook entity", notification);
                }

                currentCookbook.Active = true;

                await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
