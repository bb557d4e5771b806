/*
 * Registers this assembly's instruction factories for dependency injection and adds a lookup that
 * turns an instruction name into its factory. The lookup resolves every registered
 * IInstructionFactory on each call and picks one by type name, so it only finds classes the
 * assembly scan registered. Failures are wrapped in InstructionMapperException with the requested
 * name.
 */
using QualaZo.Tools.Cuistot.Application.Exceptions;
using QualaZo.Tools.Cuistot.Application.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using NetCore.AutoRegisterDi;
using System;
using System.Linq;

namespace QualaZo.Tools.Cuistot.Application.Windows.Extensions
{
    /// <summary>
    /// Defines Extension methods for IServiceCollection
    /// </summary>
    public static class ServiceCollectionExtensions
    {
        /// <summary>
        /// Registers the instruction factories of this layer and the factory lookup by instruction name
        /// </summary>
        public static void AddApplicationWindowsLayer(this IServiceCollection services)
        {
            // Only public non-generic classes whose name ends in "InstructionFactory" are
            // registered, transient, under their public interfaces.
            services
                .RegisterAssemblyPublicNonGenericClasses(System.Reflection.Assembly.GetExecutingAssembly())
                .Where(c => c.Name.EndsWith("InstructionFactory"))
                .AsPublicImplementedInterfaces(ServiceLifetime.Transient);

            services.AddTransient<Func<string, IInstructionFactory>>(provider => typeName =>
                {
                    var factoryName = typeName + "InstructionFactory";
                    try
                    {
                        // For "MountExt2" this matches a full name ending
                        // ".MountExt2InstructionFactory"; the leading dot keeps
                        // "XMountExt2InstructionFactory" out. No match returns null; several
                        // matches make SingleOrDefault throw InvalidOperationException.
                        return provider.GetServices<IInstructionFactory>().SingleOrDefault(l => l.GetType().FullName.EndsWith("." + factoryName));
                    }
                    catch (InstructionException)
                    {
                        // Instruction errors pass through unchanged, not wrapped.
                        throw;
                    }
                    catch (TypeLoadException ex)
                    {
                        throw new InstructionMapperException("Could not find this instruction. Please check spelling.", typeName, ex);
                    }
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
