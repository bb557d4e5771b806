/*
 * Registers the application layer's services in a dependency injection container and adds two
 * lookup delegates that turn a type name into an instruction factory or a section factory. Public
 * non-generic classes in this assembly whose names end in InstructionFactory or SectionFactory are
 * registered as transient implementations of their public interfaces. The delegates search those
 * registrations each time they are called. Failures are rewrapped as InstructionMapperException,
 * except InstructionException, which passes through.
 */
using System;
using System.Linq;
using System.Reflection;

using QualaZo.Tools.Cuistot.Application.Exceptions;
using QualaZo.Tools.Cuistot.Application.Interfaces;
using QualaZo.Tools.Cuistot.Application.Models.Factories;
using QualaZo.Tools.Cuistot.Application.Services;

using Microsoft.Extensions.DependencyInjection;

using NetCore.AutoRegisterDi;

namespace QualaZo.Tools.Cuistot.Application.Extensions
{
  public static class ServiceCollectionExtensions
  {
    public static void AddApplicationLayer(this IServiceCollection services)
    {
      services.AddSingleton<IScheduleAwaiterService, ScheduleAwaiterService>();
      services.AddHostedService<CookbookScheduleService>();

      services.AddTransient<IInstructionsRunnerService, InstructionsRunnerService>();

      services.AddTransient<IInstructionBuilder, InstructionsBuilder>();
      services.AddTransient<IRunnerContextFactory, RunnerContextFactory>();
      services.AddTransient<IInstructionExecutionContextFactory, InstructionExecutionContextFactory>();

      // Registration is by name suffix alone, so a factory class named differently is never
      // returned by the delegates below.
      services
        .RegisterAssemblyPublicNonGenericClasses(Assembly.GetExecutingAssembly())
        .Where(c => c.Name.EndsWith("InstructionFactory"))
        .AsPublicImplementedInterfaces(ServiceLifetime.Transient);

      services
        .RegisterAssemblyPublicNonGenericClasses(Assembly.GetExecutingAssembly())
        .Where(c => c.Name.EndsWith("SectionFactory"))
        .AsPublicImplementedInterfaces(ServiceLifetime.Transient);

      services.AddTransient(provider => new Func<string, IInstructionFactory>(typeName =>
      {
        var factoryName = $"{typeName}InstructionFactory";
        try
        {
          // The dot prefix makes "Foo" match "Ns.FooInstructionFactory" but not
          // "Ns.BarFooInstructionFactory". No match returns null. Two matches make SingleOrDefault
          // throw InvalidOperationException, which is reported below as a dependency problem.
          return provider.GetServices<IInstructionFactory>().SingleOrDefault(l => l.GetType().FullName.EndsWith("." + factoryName));
        }
        catch (InstructionException)
        {
          // Rethrowing here keeps the original exception from being wrapped by the general catch
          // further down.
          throw;
        }
        catch (TypeLoadException e)
        {
          throw new InstructionMapperException("Could not find this instruction. Please check spelling.", typeName, e);
        }
        catch (InvalidOperationException e)
        {
          throw new InstructionMapperException("Could not create the instruction. Are all dependencies registered?", typeName, e);
        }
        catch (Exception e)
        {
          throw new InstructionMapperException("Could not create instruction. An unexpected issue occurred.", typeName, e);
        }
      }));

      services.AddTransient(provider => new Func<string, IInstructionSectionFactory>(typeName =>
      {
        var factoryName = $"QualaZo.Tools.Cuistot.Application.Models.Factories.{typeName}SectionFactory";
        try
        {
          // With throwOnError and ignoreCase both true, an unknown name throws TypeLoadException
          // instead of returning null, and the casing of typeName is ignored.
          var type = Type.GetType(factoryName, true, true);
          return provider.GetServices<IInstructionSectionFactory>().SingleOrDefault(l => l.GetType() == type);
        }
        catch (InstructionException)
        {
          throw;
        }
        catch (TypeLoadException e)
        {
          throw new InstructionMapperException("Could not find this section. Please check spelling.", typeName, e);
        }
        catch (InvalidOperationException e)
        {
          throw new InstructionMapperException("Could not create the section. Are all dependencies registered?", typeName, e);
        }
        catch (Exception e)
        {
          throw new InstructionMapperException("Could not create section. An unexpected issue occurred.", typeName, e);
        }
      }));
    }
  }
}
