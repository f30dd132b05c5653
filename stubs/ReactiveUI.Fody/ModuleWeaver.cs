// Replacement of the ReactiveUI.Fody weaver, which no registry serves: each [Reactive] auto-property of a
// ReactiveObject gets a setter that sets its backing field through ReactiveUI, as RaiseAndSetIfChanged does,
// so that the change is raised. Classes that are not ReactiveObjects keep plain properties.
using System.Collections.Generic;
using System.Linq;
using Fody;
using Mono.Cecil;
using Mono.Cecil.Cil;

public class ModuleWeaver : BaseModuleWeaver
{
    /// <summary>
    /// Only properties marked [Reactive] are rewritten by this weaver. ReactiveUI.Fody also weaves
    /// properties marked [ObservableAsProperty], and this weaver leaves those properties as they
    /// are.
    /// </summary>
    private const string ReactiveAttributeName = "ReactiveUI.Fody.Helpers.ReactiveAttribute";

    public override void Execute()
    {
        foreach (var type in ModuleDefinition.GetTypes().Where(type => type.IsClass && !type.HasGenericParameters))
        {
            var properties = type.Properties
                                 .Where(property => property.CustomAttributes.Any(attribute => attribute.AttributeType.FullName == ReactiveAttributeName))
                                 .ToList();
            var raiseAndSetIfChanged = properties.Any() ? FindRaiseAndSetIfChanged(type) : null;
            if (raiseAndSetIfChanged == null)
            {
                continue;
            }

            foreach (var property in properties)
            {
                WeaveSetter(type, property, raiseAndSetIfChanged);
            }
            WriteInfo($"{type.FullName}: {properties.Count} [Reactive] properties");
        }
    }

    public override IEnumerable<string> GetAssembliesForScanning() => Enumerable.Empty<string>();

    /// <summary>IReactiveObjectExtensions.RaiseAndSetIfChanged when the type derives from ReactiveObject, else null.</summary>
    private static MethodDefinition FindRaiseAndSetIfChanged(TypeDefinition type)
    {
        for (var baseType = type.BaseType?.Resolve(); baseType != null; baseType = baseType.BaseType?.Resolve())
        {
            if (baseType.FullName == "ReactiveUI.ReactiveObject")
            {
                return baseType.Module.GetType("ReactiveUI.IReactiveObjectExtensions")
                               .Methods.Single(method => method.Name == "RaiseAndSetIfChanged");
            }
        }

        return null;
    }

    private void WeaveSetter(TypeDefinition type, PropertyDefinition property, MethodDefinition raiseAndSetIfChanged)
    {
        var backingField = type.Fields.SingleOrDefault(field => field.Name == $"<{property.Name}>k__BackingField");
        if (backingField == null || property.SetMethod == null)
        {
            throw new WeavingException($"[Reactive] needs an auto-property with a setter: {type.FullName}.{property.Name}");
        }

        var call = new GenericInstanceMethod(ModuleDefinition.ImportReference(raiseAndSetIfChanged));
        call.GenericArguments.Add(type);
        call.GenericArguments.Add(property.PropertyType);

        // this.RaiseAndSetIfChanged(ref backingField, value, "Name");
        var setter = property.SetMethod;
        setter.Body.Instructions.Clear();
        setter.DebugInformation.SequencePoints.Clear();
        var il = setter.Body.GetILProcessor();
        il.Emit(OpCodes.Ldarg_0);
        il.Emit(OpCodes.Ldarg_0);
        il.Emit(OpCodes.Ldflda, backingField);
        il.Emit(OpCodes.Ldarg_1);
        il.Emit(OpCodes.Ldstr, property.Name);
        il.Emit(OpCodes.Call, call);
        il.Emit(OpCodes.Pop);
        il.Emit(OpCodes.Ret);
    }
}
