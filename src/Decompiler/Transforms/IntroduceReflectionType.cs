/*
 * Adds a lazily built reflection type object to every non-interface type in the AST. Nested types
 * are handled first because the base visit runs before the type's own work. For each type, a
 * public static readonly field "_$Type" and a public static getter "$Type" are added. The getter
 * fills the field on first call with a new system-type object. That object is built from three
 * things: the fully qualified type name, an object literal mapping each method's original metadata
 * name to its emitted name, and the base type's own "$Type".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using cil2as.Decompiler.Ast;
using cil2as.Decompiler.Core;
using cil2as.Extensions;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;


namespace cil2as.Decompiler.Transforms
{
	class IntroduceReflectionType : DepthFirstAstTransform
	{

		public override Object VisitTypeDeclaration(TypeDeclaration typeDeclaration, Object data)
		{
			base.VisitTypeDeclaration(typeDeclaration, data);
			var def = typeDeclaration.Definition();
			if (def.IsInterface)
			{
				return null;
			}

			IntroduceTypeAccessorOn(typeDeclaration);
			return null;
		}

		private static void IntroduceTypeAccessorOn(TypeDeclaration typeDeclaration)
		{
			// Pairs each method declaration with its definition, drops those with no definition
			// and constructors, then groups by the original metadata name. For example, overloads
			// Add(int) and Add(string) renamed to Add_Int32 and Add_String form one group "Add"
			// with two members.
			var metadata = typeDeclaration.
				Members.
					OfType<MethodDeclaration>().
					Select(m => new { Declaration = m, Definition = m.Definition() }).
					Where(pair => pair.Definition != null && !pair.Definition.IsConstructor).
				GroupBy(pair => pair.Definition.Name).
				Select(g => new { OriginalName = g.Key, Methods = g.ToList() }).
				ToList();

			var metadataInitializer =
				new ObjectLiteralExpression(from a in metadata select new NamedArgumentExpression
				{
					// A lone method maps to its emitted name as a string, overloads to a list of
					// names, giving e.g. { Add: ["Add_Int32", "Add_String"], Clear: "Clear" }.
					Name = a.OriginalName,
					Expression =
						a.Methods.Count > 1
							? ListLiteralWith(a.Methods.Select(m => m.Declaration.Name))
							: a.Methods[0].Declaration.Name.ToExpression()
				});

			var typeVar = new FieldDeclaration
			{
				Modifiers = Modifiers.Static | Modifiers.Public | Modifiers.Readonly,
				ReturnType = SystemType(),
				Variables =
					{
						new VariableInitializer("_$Type", null)
					}
			};

			var typeRef = typeDeclaration.Reference().Member(typeVar.FieldName());
			// The body is `return _$Type != null ? _$Type : (_$Type = new Type(...))`, so the
			// object is created once and reused. Each use of the field reference is cloned because
			// an AST node can sit in only one place.
			typeDeclaration.Members.Add(new MethodDeclaration
			                 {
			                 	Modifiers = Modifiers.Static | Modifiers.Public,
			                 	Name = "$Type",
			                 	ReturnType = SystemType(),
			                 	Body = new BlockStatement
			                 	       	{
			                 	       		typeRef.NotEqual(new NullReferenceExpression()).Conditional((Expression) typeRef.Clone(), typeRef.Clone().Assign(TypeCreationExpressionFor(typeDeclaration, metadataInitializer))).Return(),
			                 	       	}
			                 }.WithAnnotation(MethodSemantic.Getter));

			typeDeclaration.Members.Add(typeVar);
		}

		private static ObjectCreateExpression TypeCreationExpressionFor(TypeDeclaration typeDeclaration, ObjectLiteralExpression initializer)
		{
			return new ObjectCreateExpression(SystemType(),FullyQualify(typeDeclaration), initializer, BaseReflectionTypeOf(typeDeclaration));
		}

		private static Expression FullyQualify(TypeDeclaration typeDeclaration)
		{
			var ns = typeDeclaration.NamespaceDeclaration();
			// A type with a null or empty namespace name is left unqualified; otherwise "Ns.Name"
			// is produced.
			var name = (!String.IsNullOrEmpty(ns.Name)) ? ns.Name + "." + typeDeclaration.Name : typeDeclaration.Name;
			return name.ToIdentifier();
		}

		private static AstType SystemType()
		{
			return ActionScriptAstNodeBuilder.SystemType();
		}

		private static MemberReferenceExpression BaseReflectionTypeOf(TypeDeclaration typeDeclaration)
		{
			// The first listed base type is treated as the base class. A declaration with no base
			// types cannot be given a reflection type and raises an error.
			var baseType = typeDeclaration.BaseTypes.FirstOrDefault();
			if (baseType == null)
			{
				throw Errors.Unexpected(typeDeclaration, "Base type missing from " + typeDeclaration.Name + "! Has it been blacklisted?");
			}
			// Refers to the base type's own "$Type" getter, which this transform adds to that type
			// as well.
			return baseType.Clone().Member("$Type");
		}


		private static Expression ListLiteralWith(IEnumerable<string> strings)
		{
			return new ListLiteralExpression(strings.Select(t => t.ToExpression()));
		}

	}
}
