// Stand-in entry point of the old decompiler API: turns one Cecil type into an NRefactory syntax
// tree, handing the decompiling to ICSharpCode.Decompiler 11 and converting that library's tree
// node by node, with the Cecil annotations the old decompiler attached.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Runtime.CompilerServices;
using ICSharpCode.Decompiler.CSharp;
using ICSharpCode.Decompiler.IL;
using ICSharpCode.Decompiler.Metadata;
using ICSharpCode.Decompiler.Semantics;
using ICSharpCode.Decompiler.TypeSystem;
using ICSharpCode.NRefactory;
using C = Mono.Cecil;
using D = ICSharpCode.Decompiler.CSharp.Syntax;
using N = ICSharpCode.NRefactory.CSharp;
using Old = ICSharpCode.Decompiler.ILAst;

namespace ICSharpCode.Decompiler.Ast
{
	/// <summary>
	/// Decompiles a type (with its nested types) into NRefactory nodes: each node of the library's
	/// tree becomes the NRefactory node of the same class name, each child goes to the property of
	/// its slot's name (or the "SlotRole" role), and declarations, references, types and
	/// expressions carry the Cecil definitions and references they stand for.
	/// </summary>
	public class TypeDecompiler
	{
		static readonly ConditionalWeakTable<C.ModuleDefinition, TypeDecompiler> Instances = new ConditionalWeakTable<C.ModuleDefinition, TypeDecompiler>();
		static readonly Dictionary<(Type, string), Action<N.AstNode, N.AstNode>> Slots = new Dictionary<(Type, string), Action<N.AstNode, N.AstNode>>();
		static readonly MethodInfo AddChild = typeof(N.AstNode).GetMethod("AddChild");

		readonly C.ModuleDefinition _module;
		readonly CSharpDecompiler _decompiler;
		readonly Dictionary<IModule, C.ModuleDefinition> _modules = new Dictionary<IModule, C.ModuleDefinition>();
		readonly Dictionary<IL.ILVariable, Old.ILVariable> _variables = new Dictionary<IL.ILVariable, Old.ILVariable>();

		TypeDecompiler(C.ModuleDefinition module)
		{
			_module = module;
			// Without the inputs' folders and the base class library folder, "mscorlib" resolves to
			// the running framework's facade and its tokens no longer match Cecil's mscorlib.
			var file = module.FullyQualifiedName;
			var resolver = new UniversalAssemblyResolver(file, false, null);
			resolver.AddSearchDirectory(Path.GetDirectoryName(Path.GetFullPath(file)));
			if (module.AssemblyResolver is C.BaseAssemblyResolver cecilResolver)
				foreach (var directory in cecilResolver.GetSearchDirectories()) resolver.AddSearchDirectory(directory);
			// Only constructs the transforms erase or the printers write: lambdas and anonymous
			// methods are taken by EraseLambdaExpressions and TypeAnonymousMethods, custom events by
			// EraseEvents (field-like events, anonymous types, extension calls and expression trees
			// come out as the members and calls they stand for), and member references are always
			// qualified (this.x, Type.x) for RemoveEnclosingTypeReferences.
			var settings = new DecompilerSettings(LanguageVersion.CSharp3) {
				ThrowOnAssemblyResolveErrors = false, AlwaysQualifyMemberReferences = true, ExtensionMethods = false,
				YieldReturn = false, UsingStatement = false, ForEachStatement = false, LockStatement = false,
				ObjectOrCollectionInitializers = false, AutomaticProperties = false, QueryExpressions = false,
				AnonymousMethods = true, AutomaticEvents = false, AnonymousTypes = false, ExpressionTrees = false, ShowXmlDocumentation = false, ExpandParamsArguments = false };
			_decompiler = new CSharpDecompiler(file, resolver, settings);
		}

		public static N.SyntaxTree Decompile(C.TypeDefinition type)
		{
			var decompiler = Instances.GetValue(type.Module, m => new TypeDecompiler(m));
			lock (decompiler) return decompiler.Run(type);
		}

		N.SyntaxTree Run(C.TypeDefinition type)
		{
			var handle = (TypeDefinitionHandle)MetadataTokens.EntityHandle(type.MetadataToken.ToInt32());
			var definition = _decompiler.TypeSystem.MainModule.GetDefinition(handle);
			var tree = _decompiler.DecompileType(definition.FullTypeName);
			// A nested type comes inside its declaring types: it takes the outermost one's place. A
			// compiler-generated type the library hides (<PrivateImplementationDetails>) gives none.
			var declaration = tree.Descendants.OfType<D.TypeDeclaration>().FirstOrDefault(t => definition.Equals(t.GetSymbol()));
			var outermost = tree.Descendants.OfType<D.TypeDeclaration>().FirstOrDefault();
			if (declaration == null) outermost?.Remove();
			else if (declaration != outermost)
			{
				declaration.Remove();
				outermost.ReplaceWith(declaration);
			}
			// C# using directives mean nothing to the target languages; the transforms add imports.
			foreach (var usingDeclaration in tree.Children.OfType<D.UsingDeclaration>().ToList()) usingDeclaration.Remove();
			_variables.Clear();
			var result = (N.SyntaxTree)Convert(tree);
			TrimNops(result);
			return result;
		}

		/// <summary>
		/// The library folds a nop's offset into the range of the instruction after it; the old API
		/// kept nops out of ranges, and SourceLocator takes the first instruction of a range as its line.
		/// </summary>
		static void TrimNops(N.SyntaxTree tree)
		{
			foreach (var member in tree.Descendants.OfType<N.EntityDeclaration>())
			{
				var method = member.Annotation<C.MethodDefinition>();
				if (method == null || !method.HasBody) continue;
				var nops = new HashSet<int>(method.Body.Instructions.Where(i => i.OpCode.Code == C.Cil.Code.Nop).Select(i => i.Offset));
				foreach (var range in member.Descendants.Select(d => d.Annotation<List<Old.ILRange>>()).Where(r => r != null).SelectMany(r => r))
					while (range.From < range.To && nops.Contains(range.From)) range.From++;
				// A statement the library rebuilt (an array initializer) keeps no range: it starts after the one before it.
				foreach (var statement in member.Descendants.OfType<N.Statement>().Where(s => s.Annotation<List<Old.ILRange>>() == null))
					if (statement.PrevSibling?.Annotation<List<Old.ILRange>>() is List<Old.ILRange> before)
						statement.AddAnnotation(new List<Old.ILRange> { new Old.ILRange { From = before.Max(r => r.To) + 1, To = int.MaxValue } });
			}
		}

		N.AstNode Convert(D.AstNode node)
		{
			N.AstNode result;
			if (node is D.Identifier identifier) return N.Identifier.Create(identifier.Name);
			if (node is D.PrimitiveExpression primitive) result = new N.PrimitiveExpression(primitive.Value);
			else
			{
				var type = typeof(N.AstNode).Assembly.GetType("ICSharpCode.NRefactory.CSharp." + node.GetType().Name);
				if (type == null) throw new NotSupportedException("No NRefactory node for " + node.GetType().Name + ": " + node);
				result = (N.AstNode)Activator.CreateInstance(type);
				if (!(node is D.NamespaceDeclaration)) CopyScalars(node, result);
			}
			if (node is D.ParameterDeclaration parameter && result is N.ParameterDeclaration converted)
			{
				if (parameter.IsParams) converted.ParameterModifier = N.ParameterModifier.Params;
				if (parameter.HasThisModifier) converted.ParameterModifier = N.ParameterModifier.This;
			}
			foreach (var child in node.Children) Attach(result, child.Slot.Name, Convert(child));
			Annotate(node, result);
			// The library leaves out an implicit user-defined conversion; the old API wrote it as a cast.
			if (node.Annotation<ImplicitConversionAnnotation>()?.TargetType is IType target && TypeReferenceFor(target) is C.TypeReference targetType)
			{
				var cast = new N.CastExpression(new N.SimpleType(target.Name), (N.Expression)result);
				cast.Type.AddAnnotation(targetType);
				cast.AddAnnotation(new TypeInformation(targetType));
				result = cast;
			}
			return result;
		}

		/// <summary>Copies strings, numbers, booleans and enums (by member name) to the writable NRefactory property of the same name.</summary>
		static void CopyScalars(D.AstNode node, N.AstNode result)
		{
			foreach (var source in node.GetType().GetProperties())
			{
				var type = source.PropertyType;
				if (!source.CanWrite || source.GetIndexParameters().Length > 0 || !(type.IsEnum || type.IsPrimitive || type == typeof(string))) continue;
				var target = result.GetType().GetProperties().FirstOrDefault(p => p.Name == source.Name && p.CanWrite);
				var value = source.GetValue(node);
				if (target == null || value == null || (!type.IsEnum && target.PropertyType != type)) continue;
				// Some NRefactory setters refuse (FieldDeclaration.Name): the children carry the value.
				try { target.SetValue(result, type.IsEnum ? EnumValue(value, target.PropertyType) : value); }
				catch (TargetInvocationException e) when (e.InnerException is NotSupportedException) { }
			}
		}

		static object EnumValue(object value, Type target)
		{
			var source = value.GetType();
			if (!source.IsDefined(typeof(FlagsAttribute), false)) return Enum.Parse(target, value.ToString());
			long bits = System.Convert.ToInt64(value), result = 0;
			foreach (var name in Enum.GetNames(source))
			{
				var bit = System.Convert.ToInt64(Enum.Parse(source, name));
				if (bit != 0 && (bit & (bit - 1)) == 0 && (bits & bit) != 0) result |= System.Convert.ToInt64(Enum.Parse(target, name));
			}
			return Enum.ToObject(target, result);
		}

		/// <summary>Puts a child under the role "SlotRole" of the node's class, else in the property of the slot's name.</summary>
		static void Attach(N.AstNode parent, string slot, N.AstNode child)
		{
			Action<N.AstNode, N.AstNode> attach;
			lock (Slots)
				if (!Slots.TryGetValue((parent.GetType(), slot), out attach))
					Slots[(parent.GetType(), slot)] = attach = SlotFor(parent.GetType(), slot);
			attach(parent, child);
		}

		static Action<N.AstNode, N.AstNode> SlotFor(Type type, string slot)
		{
			var field = type.GetField(slot + "Role", BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy);
			if (field != null)
			{
				var roleType = field.FieldType;
				while (!roleType.IsGenericType) roleType = roleType.BaseType;
				var add = AddChild.MakeGenericMethod(roleType.GetGenericArguments()[0]);
				var role = field.GetValue(null);
				return (p, c) => add.Invoke(p, new[] { c, role });
			}
			var property = type.GetProperties().FirstOrDefault(p => p.Name == slot);
			if (property != null && property.PropertyType.IsGenericType && property.PropertyType.GetGenericTypeDefinition() == typeof(N.AstNodeCollection<>))
			{
				var add = property.PropertyType.GetMethod("Add", property.PropertyType.GetGenericArguments());
				return (p, c) => add.Invoke(property.GetValue(p), new object[] { c });
			}
			if (property != null && property.CanWrite) return (p, c) => property.SetValue(p, c);
			// A name token whose text a string property already holds (GotoStatement.Label).
			if (slot.EndsWith("Token") && type.GetProperty(slot.Substring(0, slot.Length - 5))?.PropertyType == typeof(string)) return (p, c) => { };
			throw new NotSupportedException("No NRefactory role for " + type.Name + "." + slot);
		}

		void Annotate(D.AstNode node, N.AstNode result)
		{
			var resolveResult = node.GetResolveResult();
			// A field's declarator shares its declaration's field.
			var symbol = node.GetSymbol() ?? (node is D.VariableInitializer && node.Parent is D.FieldDeclaration ? node.Parent.GetSymbol() : null);
			if (result is N.AstType)
			{
				var code = (node as D.PrimitiveType)?.KnownTypeCode ?? KnownTypeCode.None;
				var type = TypeReferenceFor(code != KnownTypeCode.None ? _decompiler.TypeSystem.FindType(code) : resolveResult.Type);
				if (type != null) result.AddAnnotation(type);
				return;
			}
			if (result is N.Statement || result is N.Expression)
			{
				var ranges = node.Annotations.OfType<ILInstruction>().SelectMany(i => i.Descendants).SelectMany(i => i.ILRanges).Distinct()
					.Where(r => !r.IsEmpty).Select(r => new Old.ILRange { From = r.Start, To = r.InclusiveEnd }).ToList();
				if (ranges.Count > 0) result.AddAnnotation(ranges);
			}
			if (result is N.Statement && result.Annotation<List<Old.ILRange>>() == null)
			{
				var inner = result.Descendants.Select(d => d.Annotation<List<Old.ILRange>>()).Where(r => r != null).SelectMany(r => r).ToList();
				if (inner.Count > 0) result.AddAnnotation(inner);
			}
			// "var" carries no resolve result: it has the type of the variable it declares.
			if (result is N.VariableDeclarationStatement declaration && declaration.Type.Annotation<C.TypeReference>() == null)
				declaration.Type.AddOptional(declaration.Variables.FirstOrDefault()?.Annotation<Old.ILVariable>()?.Type);
			var variable = node.Annotation<ILVariableResolveResult>() is ILVariableResolveResult v ? VariableFor(v.Variable) : null;
			if (result is N.ParameterDeclaration)
			{
				var parameter = variable?.OriginalParameter ?? ParameterFor(node);
				if (parameter != null) result.AddAnnotation(parameter);
				if (variable == null && parameter != null) variable = new Old.ILVariable { Name = parameter.Name, Type = parameter.ParameterType, OriginalParameter = parameter };
			}
			if (variable != null) result.AddAnnotation(variable);
			// Fields keep their metadata names, which the library changes where C# would clash
			// (the field behind an event).
			if (symbol is IField named && result is N.VariableInitializer declarator) declarator.Name = named.Name;
			if (symbol is IField referenced && result is N.MemberReferenceExpression reference) reference.MemberName = referenced.Name;
			if (result is N.ConstructorInitializer && symbol is IMethod chained) result.AddOptional(MethodReferenceFor(chained));
			if (result is N.Expression expression)
			{
				if (symbol is IMethod method) result.AddOptional(MethodReferenceFor(method));
				if (symbol is IField field) result.AddOptional(FieldReferenceFor(field));
				var assignment = node.Parent as D.AssignmentExpression;
				var isTarget = assignment != null && assignment.Left == node;
				if (symbol is IProperty property)
				{
					result.AddOptional(DefinitionOf(property));
					result.AddOptional(MethodReferenceFor(isTarget ? property.Setter : property.Getter));
				}
				if (symbol is IEvent @event)
				{
					result.AddOptional(DefinitionOf(@event));
					result.AddOptional(DefinitionOf(isTarget && assignment.Operator == D.AssignmentOperatorType.Subtract ? @event.RemoveAccessor : @event.AddAccessor));
				}
				var inferred = TypeReferenceFor(resolveResult.Type) ?? TypeReferenceFor(node.Annotation<ILFunction>()?.DelegateType) ?? TypeOfLateNode(expression);
				if (inferred != null) result.AddAnnotation(new TypeInformation(inferred));
			}
			else if (result is N.EntityDeclaration || result is N.VariableInitializer)
			{
				if (symbol is IEntity entity) result.AddOptional(DefinitionOf(entity));
			}
		}

		/// <summary>Nodes the library inserts late carry no resolve result: their type follows from their parts.</summary>
		C.TypeReference TypeOfLateNode(N.Expression expression)
		{
			switch (expression)
			{
				case N.ParenthesizedExpression parenthesized: return TypeOf(parenthesized.Expression);
				case N.CastExpression cast: return cast.Type.Annotation<C.TypeReference>();
				case N.AsExpression cast: return cast.Type.Annotation<C.TypeReference>();
				case N.DefaultValueExpression value: return value.Type.Annotation<C.TypeReference>();
				case N.ObjectCreateExpression creation: return creation.Type.Annotation<C.TypeReference>();
				case N.CheckedExpression @checked: return TypeOf(@checked.Expression);
				case N.UncheckedExpression @unchecked: return TypeOf(@unchecked.Expression);
				case N.PrimitiveExpression primitive: return primitive.Value == null ? null : TypeReferenceFor(_decompiler.TypeSystem.FindType(primitive.Value.GetType()));
				case N.AssignmentExpression assignment: return TypeOf(assignment.Left);
				case N.ConditionalExpression conditional: return TypeOf(conditional.TrueExpression) ?? TypeOf(conditional.FalseExpression);
				case N.UnaryOperatorExpression unary: return unary.Operator == N.UnaryOperatorType.Not ? Known(KnownTypeCode.Boolean) : TypeOf(unary.Expression);
				case N.BinaryOperatorExpression binary:
					var left = TypeOf(binary.Left);
					var right = TypeOf(binary.Right);
					if (binary.Operator >= N.BinaryOperatorType.ConditionalAnd && binary.Operator <= N.BinaryOperatorType.LessThanOrEqual) return Known(KnownTypeCode.Boolean);
					if (binary.Operator == N.BinaryOperatorType.Add && (left?.MetadataType == C.MetadataType.String || right?.MetadataType == C.MetadataType.String)) return Known(KnownTypeCode.String);
					return left ?? right;
			}
			return null;
		}

		static C.TypeReference TypeOf(N.Expression expression)
		{
			return expression.Annotation<TypeInformation>()?.InferredType;
		}

		C.TypeReference Known(KnownTypeCode code)
		{
			return TypeReferenceFor(_decompiler.TypeSystem.FindType(code));
		}

		Old.ILVariable VariableFor(IL.ILVariable variable)
		{
			if (_variables.TryGetValue(variable, out var result)) return result;
			result = _variables[variable] = new Old.ILVariable { Name = variable.Name, Type = TypeReferenceFor(variable.Type) };
			var index = variable.Index ?? -1;
			if (variable.Kind == VariableKind.Parameter && index >= 0 && DefinitionOf(variable.Function?.Method) is C.MethodDefinition method && index < method.Parameters.Count)
				result.OriginalParameter = method.Parameters[index];
			return result;
		}

		/// <summary>The parameter at the declaration's position in its method, lambda, indexer or delegate.</summary>
		C.ParameterDefinition ParameterFor(D.AstNode declaration)
		{
			var owner = declaration.Parent.GetSymbol();
			var method = owner as IMethod ?? declaration.Parent.Annotation<ILFunction>()?.Method ?? (owner as IProperty)?.Getter
			             ?? (owner as IProperty)?.Setter ?? (owner as ITypeDefinition)?.GetDelegateInvokeMethod();
			var index = declaration.Parent.Children.OfType<D.ParameterDeclaration>().ToList().IndexOf((D.ParameterDeclaration)declaration);
			return DefinitionOf(method) is C.MethodDefinition definition && index < definition.Parameters.Count ? definition.Parameters[index] : null;
		}

		C.ModuleDefinition ModuleFor(IModule module)
		{
			if (_modules.TryGetValue(module, out var result)) return result;
			if (module == _decompiler.TypeSystem.MainModule) result = _module;
			else
			{
				try { result = _module.AssemblyResolver.Resolve(module.FullAssemblyName)?.MainModule; }
				catch (Exception) { result = null; }
			}
			return _modules[module] = result;
		}

		/// <summary>The Cecil definition with the entity's metadata token; Cecil cannot look up property and event tokens.</summary>
		object DefinitionOf(IEntity entity)
		{
			if (entity is IMember member) entity = member.MemberDefinition;
			var token = entity == null || entity.MetadataToken.IsNil ? 0 : MetadataTokens.GetToken(entity.MetadataToken);
			var module = token == 0 || entity.ParentModule == null ? null : ModuleFor(entity.ParentModule);
			if (module == null) return null;
			if (!(entity is IProperty || entity is IEvent)) return module.LookupToken(token);
			var type = DefinitionOf(entity.DeclaringTypeDefinition) as C.TypeDefinition;
			return type?.Properties.FirstOrDefault(p => p.MetadataToken.ToInt32() == token) ?? (object)type?.Events.FirstOrDefault(e => e.MetadataToken.ToInt32() == token);
		}

		C.TypeReference TypeReferenceFor(IType type)
		{
			switch (type)
			{
				case ITypeParameter parameter:
					return parameter.Owner != null && DefinitionOf(parameter.Owner) is C.IGenericParameterProvider owner && parameter.Index < owner.GenericParameters.Count
						? owner.GenericParameters[parameter.Index] : null;
				case TypeSystem.ArrayType array:
					return TypeReferenceFor(array.ElementType) is C.TypeReference element ? new C.ArrayType(element, array.Dimensions) : null;
				case TypeSystem.ByReferenceType reference:
					return TypeReferenceFor(reference.ElementType) is C.TypeReference referenced ? new C.ByReferenceType(referenced) : null;
				case TypeSystem.PointerType pointer:
					return TypeReferenceFor(pointer.ElementType) is C.TypeReference pointed ? new C.PointerType(pointed) : null;
				case TupleType tuple:
					return TypeReferenceFor(tuple.UnderlyingType);
				case ParameterizedType parameterized:
					if (!(TypeReferenceFor(parameterized.GenericType) is C.TypeReference generic)) return null;
					var instance = new C.GenericInstanceType(generic);
					foreach (var argument in parameterized.TypeArguments)
					{
						var converted = TypeReferenceFor(argument);
						if (converted == null) return null;
						instance.GenericArguments.Add(converted);
					}
					return instance;
				case ITypeDefinition definition:
					return DefinitionOf(definition) as C.TypeReference;
			}
			return null;
		}

		/// <summary>The method definition, or a reference on the generic instance that declares it, with the method's type arguments.</summary>
		C.MethodReference MethodReferenceFor(IMethod method)
		{
			if (method == null || !(DefinitionOf(method) is C.MethodDefinition definition)) return null;
			C.MethodReference result = definition;
			if (method.DeclaringType is ParameterizedType && TypeReferenceFor(method.DeclaringType) is C.TypeReference declaringType)
			{
				result = new C.MethodReference(definition.Name, definition.ReturnType, declaringType) {
					HasThis = definition.HasThis, ExplicitThis = definition.ExplicitThis, CallingConvention = definition.CallingConvention };
				foreach (var parameter in definition.Parameters) result.Parameters.Add(new C.ParameterDefinition(parameter.Name, parameter.Attributes, parameter.ParameterType));
				foreach (var parameter in definition.GenericParameters) result.GenericParameters.Add(new C.GenericParameter(parameter.Name, result));
			}
			if (method.TypeParameters.Count == 0 || method.Equals(method.MemberDefinition)) return result;
			var instance = new C.GenericInstanceMethod(result);
			foreach (var argument in method.TypeArguments) instance.GenericArguments.Add(TypeReferenceFor(argument) ?? _module.TypeSystem.Object);
			return instance;
		}

		C.FieldReference FieldReferenceFor(IField field)
		{
			var definition = DefinitionOf(field) as C.FieldDefinition;
			if (definition == null || !(field.DeclaringType is ParameterizedType) || !(TypeReferenceFor(field.DeclaringType) is C.TypeReference declaringType)) return definition;
			return new C.FieldReference(definition.Name, definition.FieldType, declaringType);
		}
	}

	static class AnnotationExtensions
	{
		public static void AddOptional(this N.AstNode node, object annotation)
		{
			if (annotation != null) node.AddAnnotation(annotation);
		}
	}
}
