using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Collections.Generic;
using Mono.Linker;
using System.Security.Cryptography;
using Unity.IL2CPP;
using Unity.IL2CPP.Common;
using Unity.IL2CPP.Metadata;
using Assembly = Mono.Cecil.AssemblyDefinition;
using MethodAttributes = Mono.Cecil.MethodAttributes;
using MethodDefinition = Mono.Cecil.MethodDefinition;
using MethodReference = Mono.Cecil.MethodReference;
using TypeDefinition = Mono.Cecil.TypeDefinition;
using TypePreserve = Mono.Linker.TypePreserve;
using TypeReference = Mono.Cecil.TypeReference;
using TypeAttributes = Mono.Cecil.TypeAttributes;
using ParameterDefinition = Mono.Cecil.ParameterDefinition;
using CustomAttribute = Mono.Cecil.CustomAttribute;
using CustomAttributeNamedArgument = Mono.Cecil.CustomAttributeNamedArgument;
using InterfaceImplementation = Mono.Cecil.InterfaceImplementation;

namespace AlreTro.Steps
{
	public class UnityMarkStep : Mono.Linker.Steps.MarkStep
	{
		private const string s_CryptoNamespace = "System.Security.Cryptography";

		private readonly List<MethodReference> _missingInterfaceMethods = new List<MethodReference>();
		private readonly List<MethodReference> _missingAbstractClassMethods = new List<MethodReference>();
		private readonly string _apiLevel;

		public UnityMarkStep(string apiLevel)
		{
			_apiLevel = apiLevel;
		}

		public WindowsRuntimeProjections WindowsRuntimeProjections
		{
			get
			{
				return ((UnityLinkContext)_context).WindowsRuntimeProjections;
			}
		}

		public UnityAnnotationStore Annotations
		{
			get
			{
				return (UnityAnnotationStore)_context.Annotations;
			}
		}

		protected override void MarkMethods(TypeDefinition type)
		{
			// Dependencies recorded while marking methods are attributed to this type until the
			// scope is disposed.
			using (new AnnotationsDependency(Annotations, type))
			{
				base.MarkMethods(type);

				// An interface's inherited interfaces are walked too, so their methods are kept
				// with it; unresolvable ones are skipped.
				if (type.IsInterface)
				{
					foreach (InterfaceImplementation interfaceType in type.Interfaces)
					{
						TypeDefinition td = ResolveTypeDefinition(interfaceType.InterfaceType);
						if (td != null)
							MarkMethods(td);
					}
				}
			}
		}

		// This is to run stripping before setting up method body dependencies so that the results
		// accurately models what users manually stripped. Explicitly stripped methods could then
		// produce invalid IL.
		protected override bool ShouldParseMethodBody(MethodDefinition method)
		{
			// Stub rules are applied before the body is parsed, so a body that will be replaced
			// contributes no dependencies.
			var stubAction = Annotations.GetStubAction(method);

			switch (stubAction)
			{
				case StubAction.Force:
					// Force always stubs the body, so its dependencies are never followed.
					return false;

				case StubAction.IfNotUsed:
					// IfNotUsed keeps the body only if something else already marked the method.
					if (!Annotations.IsMarked(method))
						return false;
					break;

				case StubAction.None:
					break;

				default:
					// Any new StubAction value must be handled here; otherwise marking stops with
					// an exception.
					throw new ArgumentException(string.Format("Unhandled {0} value of {1}", nameof(StubAction), stubAction));
			}

			return base.ShouldParseMethodBody(method);
		}

		private void MarkWindowsRuntimeFactory(MethodDefinition method)
		{
			IEnumerable<CustomAttribute> activatableAttributes = method.DeclaringType
				.CustomAttributes
				.Where(a => a.AttributeType.FullName == "Windows.Foundation.Metadata.ActivatableAttribute" || a.AttributeType.FullName == "Windows.Foundation.Metadata.ComposableAttribute");
			TypeReference declaringTypeProjectedToClr = WindowsRuntimeProjections.ProjectToClr(method.DeclaringType);
			foreach (CustomAttribute activatableAttribute in activatableAttributes)
			{
				// Only attributes whose first argument is a System.Type name a factory interface;
				// other overloads are skipped.
				CustomAttributeArgument typeArgument = activatableAttribute.ConstructorArguments[0];
				if (typeArgument.Type.FullName != "System.Type")
					continue;
				TypeDefinition interfaceDefinition = ((TypeReference)typeArgument.Value).Resolve();
				// Factory methods are the instance methods of the factory interface that return
				// the CLR projection of the declaring type, compared exactly.
				foreach (MethodDefinition ctor in interfaceDefinition.Methods.Where(m => !m.IsStatic && TypeReferenceEqualityComparer.AreEqual(m.ReturnType, declaringTypeProjectedToClr, TypeComparisonMode.Exact)))
				{
					// A ComposableAttribute factory takes two trailing parameters beyond the
					// constructor's own, an outer object and a by-ref inner object, so a
					// 2-parameter constructor matches a 4-parameter factory method.
					int extraParams = activatableAttribute.AttributeType.Name == "ComposableAttribute" ? 2 : 0;
					if (ctor.Parameters.Count != method.Parameters.Count + extraParams)
						continue;
					bool allParamsMatch = true;
					for (int i = 0; i < method.Parameters.Count; i++)
					{
						if (!TypeReferenceEqualityComparer.AreEqual(ctor.Parameters[i].ParameterType, method.Parameters[i].ParameterType, TypeComparisonMode.Exact))
						{
							allParamsMatch = false;
							break;
						}
					}
					if (!allParamsMatch)
						continue;
					if (extraParams != 0)
					{
						// The two trailing composable parameters must be exactly object and object
						// by reference; any other factory with the same leading parameters is
						// skipped.
						if (ctor.Parameters[ctor.Parameters.Count - 2].ParameterType.FullName != "System.Object")
							continue;
						if (ctor.Parameters[ctor.Parameters.Count - 1].ParameterType.FullName != "System.Object&")
							continue;
					}
					// The attribute is marked together with the factory method so the link from
					// the class to its factory interface survives stripping.
					MarkCustomAttribute(activatableAttribute);
					MarkMethod(ctor);
				}
			}
		}

		private IEnumerable<TypeDefinition> GetAllMarkedTypes()
		{
			return _context.GetAssemblies()
				.SelectMany(asm => asm.AllDefinedTypes())
				.Where(Annotations.IsMarked);
		}

		protected override void DoAdditionalProcessing()
		{
			// Avoid modifying _context.GetAssemblies while iterating it
			var markedTypes = GetAllMarkedTypes().ToArray();

			// Methods recorded as unresolved on an interface are matched against implementations
			// in every marked type that directly lists that interface; implementations already
			// processed or marked are skipped so each is marked once.
			foreach (var missingInterfaceMethod in _missingInterfaceMethods)
			{
				var interfaceDefinition = ResolveTypeDefinition(missingInterfaceMethod.DeclaringType);
				foreach (var type in markedTypes)
				{
					if (type.Interfaces.Any(itf => TypeReferenceEqualityComparer.AreEqual(itf.InterfaceType, interfaceDefinition, TypeComparisonMode.Exact)))
					{
						var implementation = type.Methods.FirstOrDefault(m => AddUnresolvedStubsStep.IsInterfaceImplementation(missingInterfaceMethod, m));
						if (implementation == null)
							continue;
						if (Annotations.IsProcessed(implementation))
							continue;
						if (Annotations.IsMarked(implementation))
							continue;
						MarkMethod(implementation);
					}
				}
			}

			// Same as above for unresolved abstract methods, matched by exact signature in marked
			// types derived from the abstract class.
			foreach (var missingAbstractClassMethod in _missingAbstractClassMethods)
			{
				var classDefinition = ResolveTypeDefinition(missingAbstractClassMethod.DeclaringType);
				foreach (var type in markedTypes)
				{
					if (type.DerivesFrom(classDefinition, false))
					{
						var implementation = type.Methods.FirstOrDefault(m => MethodReferenceComparer.AreSignaturesEqual(m, missingAbstractClassMethod, TypeComparisonMode.Exact));
						if (implementation == null)
							continue;
						if (Annotations.IsProcessed(implementation))
							continue;
						if (Annotations.IsMarked(implementation))
							continue;
						MarkMethod(implementation);
					}
				}
			}
		}

		// 1) il2cpp works on marked methods, so if a type only got marked because it is used as
		// an argument type, there will be no interface conversion information generated. If
		// a WinRT projection type is used in that way, we need to explicitly mark at least
		// one instance method and also mark WinRT callable interfaces so that conversion type
		// information gets generated.
		//
		// 2) Mark overriden base methods of marked methods. The method might override a WinRT
		// method that needs to be callable from managed code.
		//
		// 3) Mark activation factories from ActivatableAttributes and ComposableAttributes.
		protected override void DoAdditionalTypeProcessing(TypeDefinition type)
		{
			// Runs first so the WebRequest dependencies are marked regardless of later checks on
			// the type.
			ApplySpecialTypeRules(type);

			if (type.IsWindowsRuntime)
			{
				var projectedType = WindowsRuntimeProjections.ProjectToClr(type);
				// The projection returns the same type when none exists, so only real projections
				// are marked.
				if (projectedType != type)
				{
					MarkType(projectedType);
					// Interfaces and value types have no activation factories, so only class
					// constructors are looked at.
					if (!type.IsInterface && !type.IsValueType)
					{
						foreach (var method in type.Methods)
						{
							if (method.IsConstructor)
								MarkWindowsRuntimeFactory(method);
						}
					}
				}
			}
			else
			{
				var projectedType = WindowsRuntimeProjections.ProjectToWindowsRuntime(type);
				if (projectedType != type)
					MarkType(projectedType);
			}

			if (type.HasInterfaces)
			{
				foreach (InterfaceImplementation interfaceImplementation in type.Interfaces)
				{
					// Import, WinRT and abstract types are skipped, because only concrete managed
					// types need conversion data for the interfaces they implement.
					if (type.IsImport || type.IsWindowsRuntime || type.IsAbstract)
						continue;

					TypeDefinition interfaceDefinition = ResolveTypeDefinition(interfaceImplementation.InterfaceType);
					if (interfaceDefinition == null)
						continue;

					if (interfaceDefinition.IsImport || interfaceDefinition.IsWindowsRuntime)
					{
						MarkMethods(interfaceDefinition);
					}
					else
					{
						TypeDefinition projectedInterfaceType = WindowsRuntimeProjections.ProjectToWindowsRuntime(interfaceDefinition);
						// A managed interface with a WinRT projection keeps the methods of both
						// sides so calls can be converted either way.
						if (projectedInterfaceType != interfaceDefinition)
						{
							MarkMethods(interfaceDefinition);
							MarkMethods(projectedInterfaceType);
						}
					}
				}
			}

			if (type.IsWindowsRuntime
			    && type.Namespace == "Windows.Foundation"
			    && type.Name == "DateTime")
			{
				// A WinRT DateTime is converted through DateTimeOffset.ToLocalTime(bool), which
				// nothing in user code references; it is marked when present.
				var dateTimeOffsetType = new TypeReference("System", "DateTimeOffset", type.Module, type.Module.TypeSystem.Object.Scope).Resolve();
				var toLocalTimeMethod = dateTimeOffsetType.Methods.SingleOrDefault(m => m.Name == "ToLocalTime" && m.Parameters.Count == 1 && m.Parameters[0].ParameterType.MetadataType == MetadataType.Boolean);
				if (toLocalTimeMethod != null)
					MarkMethod(toLocalTimeMethod);
			}

			// All fields, including fields of nested field types, and all methods are kept for
			// qualifying script components.
			if (IsMonoBehaviorTypeThatShouldHaveAllFieldsPreserved(type))
			{
				foreach (var field in type.Fields)
				{
					MarkField(field);
					foreach (var nestedField in ResolveFromMonoBehaviours.AllFieldsOfPossibleNestedType(field.FieldType, _apiLevel, null))
					{
						MarkField(nestedField);
					}
				}

				MarkMethods(type);
			}
		}

		bool IsMonoBehaviorTypeThatShouldHaveAllFieldsPreserved(TypeDefinition type)
		{
			if (!ResolveFromMonoBehaviours.IsMonoBehaviourOrScriptableObject(type, _apiLevel))
				return false;

			// An unmarked MonoBehaviour or ScriptableObject is treated as needing all its fields.
			if (!Annotations.IsMarked(type))
				return true;

			// all MonoBehaviours needs to have all fields preserved. For now that means all the ones that
			// have methods with UnityEngine internal calls
			if (Annotations.IsPreserved(type) && Annotations.GetPreserve(type) != TypePreserve.Nothing)
				return true;

			// if there is at least one method or field marked, we can be sure that UnityEngine will
			// do things with those fields due the presence of methods with internalcalls
			if (type.Methods.Any(m => Annotations.IsMarked(m)))
				return true;

			//we don't want to preserve all fields of monobehaviours that don't have any of their methods
			//used though, as that will preserve all their dependenceis, which then means that everything
			//gets included in the build.

			// given that the type is not explicitly marked for preservation, and does not have any
			// marked native callable methods, all its fields should removable (the type still lives though
			// unless there is also a custom attribute visitor that hits removes fields from metadata
			if (type.Fields.Any(f => Annotations.IsMarked(f)))
				return true;

			// Marked but with no preserve rule and no marked method or field: fields may be
			// stripped.
			return false;
		}

		protected override void DoAdditionalMethodProcessing(MethodDefinition method)
		{
			AddSpecialDependenciesFor(method);

			if (method.DeclaringType.IsWindowsRuntime)
			{
				if (method.IsStatic)
				{
					// None of the static members in Metro assemblies should be needed in CLR, since they would
					// only be needed when the type is instantiable.
					// Instead, make sure the CLR type is available, and that instance members needed for interfaces are.

					var staticParents = method.DeclaringType.CustomAttributes
						.Where(ca => ca.AttributeType.FullName == "Windows.Foundation.Metadata.StaticAttribute")
						.Select(ca => (TypeReference)ca.ConstructorArguments[0].Value);
					// Static members of a WinRT class live on the interfaces named by
					// StaticAttribute; the matching interface methods, compared ignoring
					// staticness, plus explicit overrides are marked instead.
					var methodsToMark =
						staticParents.Select(i => i.Resolve())
							.SelectMany(i => i.Methods)
							.Where(m => m.Name == method.Name && VirtualMethodResolution.MethodSignaturesMatchIgnoreStaticness(m, method))
							.Concat(method.Overrides);
					foreach (var m in methodsToMark)
						MarkMethod(m);
				}
				else if (method.IsConstructor)
				{
					MarkWindowsRuntimeFactory(method);
				}
			}
			else
			{
				// 2) Mark overriden base methods of marked methods. The method might override a WinRT
				// method that needs to be callable from managed code.
				TypeDefinition projectedType = WindowsRuntimeProjections.ProjectToWindowsRuntime(method.DeclaringType);
				if (projectedType != method.DeclaringType)
				{
					// Mark all WinRT base methods that are overriden by marked methods.
					MarkMethods(projectedType);
				}
			}
		}

		void ApplySpecialTypeRules(TypeDefinition type)
		{
			// Go over System.Net.WebRequest and everything it needs. That allows us to test
			// whether the constructor does get called. If it's not called, all the types
			// can be safely removed.
			// This is important as otherwise every app would include System.Net.Http and their
			// certificate handling code.
			if (type.FullName != "System.Net.WebRequest")
				return;

			// Only the WebRequest defined in the System assembly gets these rules; a same-named
			// type elsewhere is left alone.
			if (type.Module.Assembly.Name.Name != "System")
				return;

			var constructor = type.Methods.SingleOrDefault(m => m.IsConstructor && m.IsStatic);
			if (constructor == null)
				return;

			// If the static constructor reads configuration through
			// ConfigurationManager.GetSection, the larger Net20 dependency list is kept; otherwise
			// the Unity list.
			var containsSection = constructor.Body.Instructions.Any(IsGetSectionInvocation);
			var requiredTypes = containsSection ? WebRequestDependencies.Net20Profile : WebRequestDependencies.UnityProfile;

			// Listed types not present in the loaded assemblies are skipped silently.
			var typesToKeep = requiredTypes.Select(t => _context.GetType(t)).Where(typeDefinition => (typeDefinition != null));
			foreach (var typeDefinition in typesToKeep)
			{
				MarkType(typeDefinition);
				MarkMethods(typeDefinition);
			}
		}

		static bool IsGetSectionInvocation(Instruction i)
		{
			var op = i.Operand as MethodReference;
			if (op == null)
				return false;
			if (op.Name != "GetSection")
				return false;
			if (op.DeclaringType.FullName != "System.Configuration.ConfigurationManager")
				return false;
			return true;
		}

		// These a probably ugly special dependencies we need to add due to il2cpp mismatch and code strippping
		// questionable imposibility to trace them in code stripper. These types need to make their way to il2cpp for some
		// other reason (mostly because they are used during device validation, which uses il2cpp metadata apis)
		void AddSpecialDependenciesFor(MethodDefinition method)
		{
			// CryptoConfig.CreateFromName creates types from strings, so stripping cannot see
			// them; each is kept with its default constructor so it can still be created by name.
			if (method.DeclaringType.Namespace == s_CryptoNamespace && method.DeclaringType.Name == "CryptoConfig" && method.Name == "CreateFromName")
			{
				using (new AnnotationsDependency(Annotations, method))
				{
					MarkCryptoType(typeof(DSACryptoServiceProvider));
					MarkCryptoType(typeof(DSASignatureDeformatter));
					MarkCryptoType(typeof(DSASignatureFormatter));
					// Types given by name are looked up the same way; no compile-time reference to
					// them is used.
					MarkCryptoType("DSASignatureDescription"); // could not find type reference
					MarkCryptoType(typeof(DESCryptoServiceProvider));
					MarkCryptoType(typeof(HMACMD5));
					MarkCryptoType(typeof(HMACRIPEMD160));
					MarkCryptoType(typeof(HMACSHA1));
					MarkCryptoType(typeof(HMACSHA256));
					MarkCryptoType(typeof(HMACSHA384));
					MarkCryptoType(typeof(HMACSHA512));
					MarkCryptoType(typeof(MACTripleDES));
					MarkCryptoType(typeof(MD5CryptoServiceProvider));
					MarkCryptoType(typeof(RC2CryptoServiceProvider));
					MarkCryptoType(typeof(RijndaelManaged));
					MarkCryptoType(typeof(RIPEMD160Managed));
					MarkCryptoType(typeof(RNGCryptoServiceProvider));
					MarkCryptoType(typeof(RSACryptoServiceProvider));
					MarkCryptoType(typeof(RSAPKCS1SignatureDeformatter));
					MarkCryptoType(typeof(RSAPKCS1SignatureFormatter));
					MarkCryptoType("RSAPKCS1SHA1SignatureDescription");  // from RSA.cs
					MarkCryptoType(typeof(SHA1CryptoServiceProvider));
					MarkCryptoType(typeof(SHA1Managed));
					MarkCryptoType(typeof(SHA256Managed));
					MarkCryptoType(typeof(SHA1Managed));
					MarkCryptoType(typeof(SHA256Managed));
					MarkCryptoType(typeof(SHA384Managed));
					MarkCryptoType(typeof(SHA512Managed));
					MarkCryptoType(typeof(TripleDESCryptoServiceProvider));
					MarkCryptoType(typeof(AesManaged));
					MarkCryptoType(typeof(AesCryptoServiceProvider));
				}
			}
		}

		void MarkCryptoType(string typeName)
		{
			// mscorlib is searched before System.Core; a type in neither is skipped.
			var type = FindCryptoTypeInAssembly(typeName, "mscorlib");
			if (type == null)
				type = FindCryptoTypeInAssembly(typeName, "System.Core");
			if (type == null)
				return;

			MarkType(type);
			MarkDefaultConstructor(type);
		}

		TypeDefinition FindCryptoTypeInAssembly(string typeName, string assemblyName)
		{
			// SingleOrDefault throws if two loaded assemblies share this name.
			var fromAssembly = _context.GetAssemblies().SingleOrDefault(a => a.Name.Name == assemblyName);

			if (fromAssembly == null)
				return null;

			return fromAssembly.MainModule.GetType(s_CryptoNamespace, typeName);
		}

		void MarkCryptoType(Type type)
		{
			// Names are looked up only in the cryptography namespace, so a type from another
			// namespace would silently miss; it fails early instead.
			if (type.Namespace != s_CryptoNamespace)
				throw new Exception("Unexpected security type: " + type);

			MarkCryptoType(type.Name);
		}

		protected override void HandleUnresolvedType(TypeReference reference)
		{
			AddUnresolvedStubsStep.MarkAssemblyOfType((UnityLinkContext)_context, reference);

			((UnityLinkContext)_context).AddUnresolvedType(reference);
		}

		protected override void HandleUnresolvedMethod(MethodReference reference)
		{
			// A method whose declaring type cannot be resolved is recorded as an unresolved type;
			// interface and abstract cases are kept so their implementations can be marked later
			// in DoAdditionalProcessing.
			var typeDefinition = ResolveTypeDefinition(reference.DeclaringType);
			if (typeDefinition == null)
				HandleUnresolvedType(reference.DeclaringType);
			else
			{
				if (typeDefinition.IsInterface)
					_missingInterfaceMethods.Add(reference);
				else if (typeDefinition.IsAbstract)
					_missingAbstractClassMethods.Add(reference);
			}

			((UnityLinkContext)_context).AddUnresolvedMethod(reference);
		}

		protected override void ProcessMethod(MethodDefinition method)
		{
			var type = method.DeclaringType;

			// Add a dependency from the IMap and IVector get_View property to its ReadOnly counterpart as it is not available in IL2CPP runtime.
			if (type.IsWindowsRuntime &&
				type.Namespace == "Windows.Foundation.Collections" &&
				method.Name == "GetView")
			{
				// GetView on IMap and IVector is served by the read-only wrapper types, so their
				// single-argument constructors taking IDictionary or IList are kept.
				bool isIMap = type.Name == "IMap`2";
				bool isIVec = type.Name == "IVector`1";
				if (isIMap || isIVec)
				{
					var readOnlyTypeName = isIMap ? "ReadOnlyDictionary`2" : "ReadOnlyCollection`1";
					var collectionTypeName = isIMap ? "IDictionary`2" : "IList`1";
					var readOnlyCollectionTypeReference = new TypeReference("System.Collections.ObjectModel", readOnlyTypeName, type.Module, type.Module.TypeSystem.Void.Scope);
					TypeDefinition readOnlyCollectionTypeDefinition = readOnlyCollectionTypeReference.Resolve();
					foreach (var m in readOnlyCollectionTypeDefinition.Methods)
					{
						if (!m.HasThis || !m.IsConstructor)
							continue;

						if (m.Parameters.Count != 1)
							continue;

						var parameterType = m.Parameters[0].ParameterType.Resolve();
						if (parameterType.Namespace == "System.Collections.Generic" &&
							parameterType.Name == collectionTypeName)
							MarkMethod(m);
					}
				}
			}
			// Add a dependency from ICommand handling to helper class, as Xaml bindings may rely on XAML compiler generated code
			// instead of ICommand impleemntation.  Do not stip the implementaitons ICommand.CanExecuteChanged, and ICommand.Execute
			if (type.IsWindowsRuntime &&
				type.Namespace == "Windows.UI.Xaml.Input" &&
				type.Name == "ICommand")
			{
				var commandEventHelperType = new TypeReference("Windows.UI.Xaml.Input", "ICommandEventHelper", type.Module,
					new AssemblyNameReference("System.Runtime.WindowsRuntime.UI.Xaml", new Version(4, 0, 0, 0)));
				TypeDefinition td;
				// The helper assembly may be absent, so a resolution failure is ignored and only
				// the event marshal methods are marked.
				try
				{
					td = commandEventHelperType.Resolve();
					if (td != null)
						MarkMethods(td);
				}
				catch (AssemblyResolutionException)
				{
					// Guard against type not found - an app might not use System.Runtime.WindowsRuntime.UI.Xaml at all
				}

				var windowsRuntimeMarshalType = new TypeReference("System.Runtime.InteropServices.WindowsRuntime", "WindowsRuntimeMarshal", type.Module, type.Module.TypeSystem.Object.Scope).Resolve();
				MethodDefinition addEventHandlerMethod = windowsRuntimeMarshalType.Methods.SingleOrDefault(
					m => m.Name == "AddEventHandler" && m.Parameters.Count == 3);
				if (addEventHandlerMethod != null)
					MarkMethod(addEventHandlerMethod);
				MethodDefinition removeEventHandlerMethod = windowsRuntimeMarshalType.Methods.SingleOrDefault(
					m => m.Name == "RemoveEventHandler" && m.Parameters.Count == 2);
				if (removeEventHandlerMethod != null)
					MarkMethod(removeEventHandlerMethod);
			}

			base.ProcessMethod(method);
		}

		public override void Process(LinkContext context)
		{
			// The base step pushes itself onto the annotation stack before this runs; popping
			// first and pushing back after keeps the stack at the same depth once processing ends,
			// so the nested call does not leave an extra entry.
			context.Annotations.Pop();  // We don't want to preempt the regular logic as it is not designed to be nested like this.
			base.Process(context);
			context.Annotations.Push(this);
		}
	}
}
