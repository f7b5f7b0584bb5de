using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using ICSharpCode.NRefactory.CSharp;

namespace cil2as.Decompiler
{
	public class EcmaScriptOutputVisitor : CodeGenerator, IAstVisitor<object, object>
	{
		protected EcmaScriptOutputVisitor(IndentedTextWriter writer) : base(writer)
		{
		}

		protected EcmaScriptOutputVisitor(TextWriter writer) : base(writer)
		{
		}

		protected void Visit(AstNode node)
		{
			node.AcceptVisitor(this, null);
		}

		protected void Visit<T>(AstNodeCollection<T> nodes) where T : AstNode
		{
			foreach (var node in nodes) Visit(node);
		}

		protected void WriteType(AstType type)
		{
			Visit(type);
		}

		protected void WriteBlockOf(IEnumerable<AstNode> nodes, bool newLine)
		{
			throw new NotImplementedException();
		}

		protected void WriteVariable(VariableInitializer variable, AstType type)
		{
			throw new NotImplementedException();
		}

		protected void WriteDeclaration(string keyword, string name, AstType type)
		{
			throw new NotImplementedException();
		}

		protected void WriteInitializer(VariableInitializer variable)
		{
			throw new NotImplementedException();
		}

		protected void WriteCommaSeparatedListOf(IEnumerable<AstNode> nodes)
		{
			WriteCommaSeparatedListOf(nodes, Visit);
		}

		protected void WriteParenthesizedCommaSeparatedListOf(IEnumerable<AstNode> nodes)
		{
			WriteParenthesizedCommaSeparatedListOf(nodes, Visit);
		}

		protected virtual void WriteMethodDeclaration(MethodDeclaration methodDeclaration)
		{
			throw new NotImplementedException();
		}

		protected virtual void WriteDeclaredType(AstType type)
		{
		}

		public virtual object VisitAnonymousMethodExpression(AnonymousMethodExpression anonymousMethodExpression, object data)
		{
			throw new NotImplementedException();
		}

		public virtual object VisitUndocumentedExpression(UndocumentedExpression undocumentedExpression, object data)
		{
			throw new NotImplementedException();
		}

		public virtual object VisitArrayCreateExpression(ArrayCreateExpression arrayCreateExpression, object data)
		{
			throw new NotImplementedException();
		}

		public virtual object VisitArrayInitializerExpression(ArrayInitializerExpression arrayInitializerExpression, object data)
		{
			throw new NotImplementedException();
		}

		public virtual object VisitAsExpression(AsExpression asExpression, object data)
		{
			throw new NotImplementedException();
		}

		public virtual object VisitAssignmentExpression(AssignmentExpression assignmentExpression, object data)
		{
			throw new NotImplementedException();
		}

		public virtual object VisitBaseReferenceExpression(BaseReferenceExpression baseReferenceExpression, object data)
		{
			throw new NotImplementedException();
		}

		public virtual object VisitBinaryOperatorExpression(BinaryOperatorExpression binaryOperatorExpression, object data)
		{
			throw new NotImplementedException();
		}

		public virtual object VisitCastExpression(CastExpression castExpression, object data)
		{
			throw new NotImplementedException();
		}

		public virtual object VisitCheckedExpression(CheckedExpression checkedExpression, object data)
		{
			throw new NotImplementedException();
		}

		public virtual object VisitConditionalExpression(ConditionalExpression conditionalExpression, object data)
		{
			throw new NotImplementedException();
		}

		public virtual object VisitDefaultValueExpression(DefaultValueExpression defaultValueExpression, object data)
		{
			throw new NotImplementedException();
		}

		public virtual object VisitDirectionExpression(DirectionExpression directionExpression, object data)
		{
			throw new NotImplementedException();
		}

		public virtual object VisitIdentifierExpression(IdentifierExpression identifierExpression, object data)
		{
			throw new NotImplementedException();
		}

		public virtual object VisitIndexerExpression(IndexerExpression indexerExpression, object data)
		{
			throw new NotImplementedException();
		}

		public virtual object VisitInvocationExpression(InvocationExpression invocationExpression, object data)
		{
			throw new NotImplementedException();
		}

		public virtual object VisitIsExpression(IsExpression isExpression, object data)
		{
			throw new NotImplementedException();
		}

		public virtual object VisitLambdaExpression(LambdaExpression lambdaExpression, object data)
		{
			throw new NotImplementedException();
		}

		public virtual object VisitMemberReferenceExpression(MemberReferenceExpression memberReferenceExpression, object data)
		{
			throw new NotImplementedException();
		}

		public virtual object VisitNamedArgumentExpression(NamedArgumentExpression namedArgumentExpression, object data)
		{
			throw new NotImplementedException();
		}

		public virtual object VisitNamedExpression(NamedExpression namedExpression, object data)
		{
			throw new NotImplementedException();
		}

		public virtual object VisitNullReferenceExpression(NullReferenceExpression nullReferenceExpression, object data)
		{
			throw new NotImplementedException();
		}

		public virtual object VisitObjectCreateExpression(ObjectCreateExpression objectCreateExpression, object data)
		{
			throw new NotImplementedException();
		}

		public virtual object VisitAnonymousTypeCreateExpression(AnonymousTypeCreateExpression anonymousTypeCreateExpression, object data)
		{
			throw new NotImplementedException();
		}

		public virtual object VisitParenthesizedExpression(ParenthesizedExpression parenthesizedExpression, object data)
		{
			throw new NotImplementedException();
		}

		public virtual object VisitPointerReferenceExpression(PointerReferenceExpression pointerReferenceExpression, object data)
		{
			throw new NotImplementedException();
		}

		public virtual object VisitPrimitiveExpression(PrimitiveExpression primitiveExpression, object data)
		{
			throw new NotImplementedException();
		}

		public virtual object VisitSizeOfExpression(SizeOfExpression sizeOfExpression, object data)
		{
			throw new NotImplementedException();
		}

		public virtual object VisitStackAllocExpression(StackAllocExpression stackAllocExpression, object data)
		{
			throw new NotImplementedException();
		}

		public virtual object VisitThisReferenceExpression(ThisReferenceExpression thisReferenceExpression, object data)
		{
			throw new NotImplementedException();
		}

		public virtual object VisitTypeOfExpression(TypeOfExpression typeOfExpression, object data)
		{
			throw new NotImplementedException();
		}

		public virtual object VisitTypeReferenceExpression(TypeReferenceExpression typeReferenceExpression, object data)
		{
			throw new NotImplementedException();
		}

		public virtual object VisitUnaryOperatorExpression(UnaryOperatorExpression unaryOperatorExpression, object data)
		{
			throw new NotImplementedException();
		}

		public virtual object VisitUncheckedExpression(UncheckedExpression uncheckedExpression, object data)
		{
			throw new NotImplementedException();
		}

		public virtual object VisitQueryExpression(QueryExpression queryExpression, object data)
		{
			throw new NotImplementedException();
		}

		public virtual object VisitQueryContinuationClause(QueryContinuationClause queryContinuationClause, object data)
		{
			throw new NotImplementedException();
		}

		public virtual object VisitQueryFromClause(QueryFromClause queryFromClause, object data)
		{
			throw new NotImplementedException();
		}

		public virtual object VisitQueryLetClause(QueryLetClause queryLetClause, object data)
		{
			throw new NotImplementedException();
		}

		public virtual object VisitQueryWhereClause(QueryWhereClause queryWhereClause, object data)
		{
			throw new NotImplementedException();
		}

		public virtual object VisitQueryJoinClause(QueryJoinClause queryJoinClause, object data)
		{
			throw new NotImplementedException();
		}

		public virtual object VisitQueryOrderClause(QueryOrderClause queryOrderClause, object data)
		{
			throw new NotImplementedException();
		}

		public virtual object VisitQueryOrdering(QueryOrdering queryOrdering, object data)
		{
			throw new NotImplementedException();
		}

		public virtual object VisitQuerySelectClause(QuerySelectClause querySelectClause, object data)
		{
			throw new NotImplementedException();
		}

		public virtual object VisitQueryGroupClause(QueryGroupClause queryGroupClause, object data)
		{
			throw new NotImplementedException();
		}

		public virtual object VisitAttribute(ICSharpCode.NRefactory.CSharp.Attribute attribute, object data)
		{
			throw new NotImplementedException();
		}

		public virtual object VisitAttributeSection(AttributeSection attributeSection, object data)
		{
			throw new NotImplementedException();
		}

		public virtual object VisitDelegateDeclaration(DelegateDeclaration delegateDeclaration, object data)
		{
			throw new NotImplementedException();
		}

		public virtual object VisitNamespaceDeclaration(NamespaceDeclaration namespaceDeclaration, object data)
		{
			throw new NotImplementedException();
		}

		public virtual object VisitTypeDeclaration(TypeDeclaration typeDeclaration, object data)
		{
			throw new NotImplementedException();
		}

		public virtual object VisitUsingAliasDeclaration(UsingAliasDeclaration usingAliasDeclaration, object data)
		{
			throw new NotImplementedException();
		}

		public virtual object VisitUsingDeclaration(UsingDeclaration usingDeclaration, object data)
		{
			throw new NotImplementedException();
		}

		public virtual object VisitExternAliasDeclaration(ExternAliasDeclaration externAliasDeclaration, object data)
		{
			throw new NotImplementedException();
		}

		public virtual object VisitBlockStatement(BlockStatement blockStatement, object data)
		{
			throw new NotImplementedException();
		}

		public virtual object VisitBreakStatement(BreakStatement breakStatement, object data)
		{
			throw new NotImplementedException();
		}

		public virtual object VisitCheckedStatement(CheckedStatement checkedStatement, object data)
		{
			throw new NotImplementedException();
		}

		public virtual object VisitContinueStatement(ContinueStatement continueStatement, object data)
		{
			throw new NotImplementedException();
		}

		public virtual object VisitDoWhileStatement(DoWhileStatement doWhileStatement, object data)
		{
			throw new NotImplementedException();
		}

		public virtual object VisitEmptyStatement(EmptyStatement emptyStatement, object data)
		{
			throw new NotImplementedException();
		}

		public virtual object VisitExpressionStatement(ExpressionStatement expressionStatement, object data)
		{
			throw new NotImplementedException();
		}

		public virtual object VisitFixedStatement(FixedStatement fixedStatement, object data)
		{
			throw new NotImplementedException();
		}

		public virtual object VisitForeachStatement(ForeachStatement foreachStatement, object data)
		{
			throw new NotImplementedException();
		}

		public virtual object VisitForStatement(ForStatement forStatement, object data)
		{
			throw new NotImplementedException();
		}

		public virtual object VisitGotoCaseStatement(GotoCaseStatement gotoCaseStatement, object data)
		{
			throw new NotImplementedException();
		}

		public virtual object VisitGotoDefaultStatement(GotoDefaultStatement gotoDefaultStatement, object data)
		{
			throw new NotImplementedException();
		}

		public virtual object VisitGotoStatement(GotoStatement gotoStatement, object data)
		{
			throw new NotImplementedException();
		}

		public virtual object VisitIfElseStatement(IfElseStatement ifElseStatement, object data)
		{
			throw new NotImplementedException();
		}

		public virtual object VisitLabelStatement(LabelStatement labelStatement, object data)
		{
			throw new NotImplementedException();
		}

		public virtual object VisitLockStatement(LockStatement lockStatement, object data)
		{
			throw new NotImplementedException();
		}

		public virtual object VisitReturnStatement(ReturnStatement returnStatement, object data)
		{
			throw new NotImplementedException();
		}

		public virtual object VisitSwitchStatement(SwitchStatement switchStatement, object data)
		{
			throw new NotImplementedException();
		}

		public virtual object VisitSwitchSection(SwitchSection switchSection, object data)
		{
			throw new NotImplementedException();
		}

		public virtual object VisitCaseLabel(CaseLabel caseLabel, object data)
		{
			throw new NotImplementedException();
		}

		public virtual object VisitThrowStatement(ThrowStatement throwStatement, object data)
		{
			throw new NotImplementedException();
		}

		public virtual object VisitTryCatchStatement(TryCatchStatement tryCatchStatement, object data)
		{
			throw new NotImplementedException();
		}

		public virtual object VisitCatchClause(CatchClause catchClause, object data)
		{
			throw new NotImplementedException();
		}

		public virtual object VisitUncheckedStatement(UncheckedStatement uncheckedStatement, object data)
		{
			throw new NotImplementedException();
		}

		public virtual object VisitUnsafeStatement(UnsafeStatement unsafeStatement, object data)
		{
			throw new NotImplementedException();
		}

		public virtual object VisitUsingStatement(UsingStatement usingStatement, object data)
		{
			throw new NotImplementedException();
		}

		public virtual object VisitVariableDeclarationStatement(VariableDeclarationStatement variableDeclarationStatement, object data)
		{
			throw new NotImplementedException();
		}

		public virtual object VisitWhileStatement(WhileStatement whileStatement, object data)
		{
			throw new NotImplementedException();
		}

		public virtual object VisitYieldBreakStatement(YieldBreakStatement yieldBreakStatement, object data)
		{
			throw new NotImplementedException();
		}

		public virtual object VisitYieldReturnStatement(YieldReturnStatement yieldReturnStatement, object data)
		{
			throw new NotImplementedException();
		}

		public virtual object VisitAccessor(Accessor accessor, object data)
		{
			throw new NotImplementedException();
		}

		public virtual object VisitConstructorDeclaration(ConstructorDeclaration constructorDeclaration, object data)
		{
			throw new NotImplementedException();
		}

		public virtual object VisitConstructorInitializer(ConstructorInitializer constructorInitializer, object data)
		{
			throw new NotImplementedException();
		}

		public virtual object VisitDestructorDeclaration(DestructorDeclaration destructorDeclaration, object data)
		{
			throw new NotImplementedException();
		}

		public virtual object VisitEnumMemberDeclaration(EnumMemberDeclaration enumMemberDeclaration, object data)
		{
			throw new NotImplementedException();
		}

		public virtual object VisitEventDeclaration(EventDeclaration eventDeclaration, object data)
		{
			throw new NotImplementedException();
		}

		public virtual object VisitCustomEventDeclaration(CustomEventDeclaration customEventDeclaration, object data)
		{
			throw new NotImplementedException();
		}

		public virtual object VisitFieldDeclaration(FieldDeclaration fieldDeclaration, object data)
		{
			throw new NotImplementedException();
		}

		public virtual object VisitIndexerDeclaration(IndexerDeclaration indexerDeclaration, object data)
		{
			throw new NotImplementedException();
		}

		public virtual object VisitMethodDeclaration(MethodDeclaration methodDeclaration, object data)
		{
			throw new NotImplementedException();
		}

		public virtual object VisitOperatorDeclaration(OperatorDeclaration operatorDeclaration, object data)
		{
			throw new NotImplementedException();
		}

		public virtual object VisitParameterDeclaration(ParameterDeclaration parameterDeclaration, object data)
		{
			throw new NotImplementedException();
		}

		public virtual object VisitPropertyDeclaration(PropertyDeclaration propertyDeclaration, object data)
		{
			throw new NotImplementedException();
		}

		public virtual object VisitVariableInitializer(VariableInitializer variableInitializer, object data)
		{
			throw new NotImplementedException();
		}

		public virtual object VisitFixedFieldDeclaration(FixedFieldDeclaration fixedFieldDeclaration, object data)
		{
			throw new NotImplementedException();
		}

		public virtual object VisitFixedVariableInitializer(FixedVariableInitializer fixedVariableInitializer, object data)
		{
			throw new NotImplementedException();
		}

		public virtual object VisitSyntaxTree(SyntaxTree syntaxTree, object data)
		{
			throw new NotImplementedException();
		}

		public virtual object VisitSimpleType(SimpleType simpleType, object data)
		{
			throw new NotImplementedException();
		}

		public virtual object VisitMemberType(MemberType memberType, object data)
		{
			throw new NotImplementedException();
		}

		public virtual object VisitComposedType(ComposedType composedType, object data)
		{
			throw new NotImplementedException();
		}

		public virtual object VisitArraySpecifier(ArraySpecifier arraySpecifier, object data)
		{
			throw new NotImplementedException();
		}

		public virtual object VisitPrimitiveType(PrimitiveType primitiveType, object data)
		{
			throw new NotImplementedException();
		}

		public virtual object VisitComment(Comment comment, object data)
		{
			throw new NotImplementedException();
		}

		public virtual object VisitNewLine(NewLineNode newLineNode, object data)
		{
			throw new NotImplementedException();
		}

		public virtual object VisitWhitespace(WhitespaceNode whitespaceNode, object data)
		{
			throw new NotImplementedException();
		}

		public virtual object VisitText(TextNode textNode, object data)
		{
			throw new NotImplementedException();
		}

		public virtual object VisitPreProcessorDirective(PreProcessorDirective preProcessorDirective, object data)
		{
			throw new NotImplementedException();
		}

		public virtual object VisitDocumentationReference(DocumentationReference documentationReference, object data)
		{
			throw new NotImplementedException();
		}

		public virtual object VisitTypeParameterDeclaration(TypeParameterDeclaration typeParameterDeclaration, object data)
		{
			throw new NotImplementedException();
		}

		public virtual object VisitConstraint(Constraint constraint, object data)
		{
			throw new NotImplementedException();
		}

		public virtual object VisitCSharpTokenNode(CSharpTokenNode cSharpTokenNode, object data)
		{
			throw new NotImplementedException();
		}

		public virtual object VisitIdentifier(Identifier identifier, object data)
		{
			throw new NotImplementedException();
		}

		public virtual object VisitPatternPlaceholder(AstNode placeholder, ICSharpCode.NRefactory.PatternMatching.Pattern pattern, object data)
		{
			throw new NotImplementedException();
		}
	}
}
