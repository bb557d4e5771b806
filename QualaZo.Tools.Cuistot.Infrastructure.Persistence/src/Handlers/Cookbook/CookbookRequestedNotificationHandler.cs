/*
 * Creates and stores a new cookbook row from the request notification. AutoMapper copies the
 * notification's fields into a CookbookEntity. Nothing is published afterwards.
 */
using System.Threading;
using System.Threading.Tasks;
using AutoMapper;
using QualaZo.Tools.Cuistot.Application.Notifications.Cookbook;
using QualaZo.Tools.Cuistot.Infrastructure.Persistence.DatabaseObjects;
using QualaZo.Tools.Cuistot.Infrastructure.Persistence.Interfaces;
using MediatR;

namespace QualaZo.Tools.Cuistot.Infrastructure.Persistence.Handlers.Cookbook
{
    public class
        CookbookRequestedNotificationHandler : INotificationHandler<
            CookbookRequestedNotification>
    {
        private readonly IDatabaseContextProvider m_databaseContextProvider;
        private readonly IMapper m_mapper;

        public CookbookRequestedNotificationHandler(IDatabaseContextProvider databaseContextProvider,
            IMapper mapper)
        {
            m_databaseContextProvider = databaseContextProvider;
            m_mapper = mapper;
        }

        public async Task Handle(CookbookRequestedNotification notification,
            CancellationToken cancellationToken)
        {
            using (CuistotDbContext dbContext = m_databaseContextProvider.BuildContext())
            {
                // EF Core treats the int CookbookEntityId as the key and, when it is zero, has its
                // value generated on insert.
                var entity = m_mapper.Map<CookbookEntity>(notification);

                await dbContext.CookbookEntities.AddAsync(entity, cancellationToken).ConfigureAwait(false);
                await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
