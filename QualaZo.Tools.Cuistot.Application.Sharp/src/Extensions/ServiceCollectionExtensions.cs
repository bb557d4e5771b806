using QualaZo.Tools.Cuistot.Application.Exceptions;
using QualaZo.Tools.Cuistot.Application.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using NetCore.AutoRegisterDi;
using System;
using System.Linq;
using System.Reflection;

namespace QualaZo.Tools.Cuistot.Application.Sharp.Extensions
{
    /// <summary>
    /// <see langword="static"/> class with extension methods on <see cref="IServiceCollection"/>.
    /// </summary>
    public static class ServiceCollectionExtensions
    {
        /// <summary>
        /// Add the application sharp layer implementation to the services collection.
        /// </summary>
        public static void AddApplicationSharpLayer(this IServiceCollection services)
        {
            //  Dynamically register dependencies depending on the Sequence implementation...
            services.RegisterAssemblyPublicNonGenericClasses(Assembly.GetExecutingAssembly())
                .Where(c => c.Name.EndsWith("InstructionFactory"))
                .AsPublicImplementedInterfaces(ServiceLifetime.Transient);

            //  Using that other factory to create sequence only works with a transient registration.
            services.AddTransient<Func<string, IInstructionFactory>>(provider => typeName =>
            {                
                var factoryName = $"{typeName}InstructionFactory";

                try
                {
                    return provider.GetServices<IInstructionFactory>().SingleOrDefault(l => l.GetType().FullName.EndsWith("." + factoryName));
                }
                catch (InstructionException)
                {
                    throw;
                }
                catch (TypeLoadException ex)
                {
                    throw new InstructionMapperException("Could not find this instruction. Please check spelling.", typeName, ex);
                }
                //  Thrown if you resolve an instruction that has not been registered in the setup
                //  or if the resolved instruction had a dependency that has not been registered in the setup
                catch (InvalidOperationException ex)
                {
                    throw new InstructionMapperException("Could not create the instruction. Are all dependencies registered?", typeName, ex);
                }
                catch (Exception ex)
                {
                    throw new InstructionMapperException("Could not create instruction. An unexpected issue occurred.", typeName, ex);
                }
            });
        }
    }
}
