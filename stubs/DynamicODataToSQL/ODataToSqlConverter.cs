// Stands in for the DynamicODataToSQL package, which no registry here serves.
using System;
using System.Collections.Generic;
using System.Linq;
using DynamicODataToSQL.Interfaces;
using Microsoft.OData.Edm;
using Microsoft.OData.UriParser;
using Microsoft.OData.UriParser.Aggregation;
using SqlKata;
using SqlKata.Compilers;

namespace DynamicODataToSQL
{
    public class ODataToSqlConverter : IODataToSqlConverter
    {
        private static readonly Dictionary<BinaryOperatorKind, string> Operators = new Dictionary<BinaryOperatorKind, string>
        {
            { BinaryOperatorKind.Equal, "=" },
            { BinaryOperatorKind.NotEqual, "<>" },
            { BinaryOperatorKind.GreaterThan, ">" },
            { BinaryOperatorKind.GreaterThanOrEqual, ">=" },
            { BinaryOperatorKind.LessThan, "<" },
            { BinaryOperatorKind.LessThanOrEqual, "<=" },
        };

        private static readonly Dictionary<AggregationMethod, string> Aggregates = new Dictionary<AggregationMethod, string>
        {
            { AggregationMethod.Sum, "SUM({0})" },
            { AggregationMethod.Min, "MIN({0})" },
            { AggregationMethod.Max, "MAX({0})" },
            { AggregationMethod.Average, "AVG({0})" },
            { AggregationMethod.CountDistinct, "COUNT(DISTINCT {0})" },
            { AggregationMethod.VirtualPropertyCount, "COUNT(*)" },
        };

        private readonly IEdmModelBuilder _edmModelBuilder;
        private readonly Compiler _compiler;

        public ODataToSqlConverter(IEdmModelBuilder edmModelBuilder, Compiler compiler)
        {
            _edmModelBuilder = edmModelBuilder ?? throw new ArgumentNullException(nameof(edmModelBuilder));
            _compiler = compiler ?? throw new ArgumentNullException(nameof(compiler));
        }

        // The option names come without "$"; an option whose value is null is left out.
        public Tuple<string, IDictionary<string, object>> ConvertToSQL(string tableName, IDictionary<string, string> odataQuery)
        {
            var model = _edmModelBuilder.BuildTableModel(tableName);
            var entitySet = model.EntityContainer.FindEntitySet(tableName);
            var options = odataQuery.Where(o => o.Value != null).ToDictionary(o => o.Key, o => o.Value);
            var parser = new ODataQueryOptionParser(model, entitySet.EntityType, entitySet, options)
            {
                Resolver = new ODataUriResolver { EnableNoDollarQueryOptions = true }
            };

            var query = new Query(tableName);
            foreach (var transformation in parser.ParseApply()?.Transformations ?? Enumerable.Empty<TransformationNode>())
            {
                Apply(query, transformation);
            }

            var filter = parser.ParseFilter();
            if (filter != null)
            {
                query.Where(q => Where(q, filter.Expression));
            }

            var select = parser.ParseSelectAndExpand();
            if (select != null && !select.AllSelected)
            {
                query.Select(select.SelectedItems.OfType<PathSelectItem>().Select(i => i.SelectedPath.LastSegment.Identifier).ToArray());
            }

            for (var orderBy = parser.ParseOrderBy(); orderBy != null; orderBy = orderBy.ThenBy)
            {
                if (orderBy.Direction == OrderByDirection.Descending)
                {
                    query.OrderByDesc(Column(orderBy.Expression));
                }
                else
                {
                    query.OrderBy(Column(orderBy.Expression));
                }
            }

            var top = parser.ParseTop();
            var skip = parser.ParseSkip();
            if (top != null)
            {
                query.Limit((int)top);
            }

            if (skip != null)
            {
                query.Offset((int)skip);
            }

            var result = _compiler.Compile(query);
            return Tuple.Create(result.Sql, (IDictionary<string, object>)result.NamedBindings);
        }

        private void Apply(Query query, TransformationNode transformation)
        {
            switch (transformation)
            {
                case FilterTransformationNode filter:
                    query.Where(q => Where(q, filter.FilterClause.Expression));
                    break;
                case GroupByTransformationNode groupBy:
                    var columns = groupBy.GroupingProperties.Select(p => p.Name).ToArray();
                    query.Select(columns).GroupBy(columns);
                    if (groupBy.ChildTransformations != null)
                    {
                        Apply(query, groupBy.ChildTransformations);
                    }

                    break;
                case AggregateTransformationNode aggregate:
                    foreach (var expression in aggregate.AggregateExpressions.Cast<AggregateExpression>())
                    {
                        var column = expression.Method == AggregationMethod.VirtualPropertyCount ? null : _compiler.Wrap(Column(expression.Expression));
                        query.SelectRaw(string.Format(Aggregates[expression.Method], column) + " AS " + _compiler.Wrap(expression.Alias));
                    }

                    break;
                default:
                    throw new NotSupportedException($"apply {transformation.Kind} is not supported");
            }
        }

        private Query Where(Query query, QueryNode node)
        {
            switch (node)
            {
                case ConvertNode convert:
                    return Where(query, convert.Source);
                case UnaryOperatorNode unary when unary.OperatorKind == UnaryOperatorKind.Not:
                    return query.WhereNot(q => Where(q, unary.Operand));
                case BinaryOperatorNode binary when binary.OperatorKind == BinaryOperatorKind.And:
                    return query.Where(q => Where(q, binary.Left)).Where(q => Where(q, binary.Right));
                case BinaryOperatorNode binary when binary.OperatorKind == BinaryOperatorKind.Or:
                    return query.Where(q => Where(q, binary.Left)).OrWhere(q => Where(q, binary.Right));
                case BinaryOperatorNode binary when Operators.ContainsKey(binary.OperatorKind):
                    var value = Value(binary.Right);
                    if (value == null && binary.OperatorKind == BinaryOperatorKind.Equal)
                    {
                        return query.WhereNull(Column(binary.Left));
                    }

                    if (value == null && binary.OperatorKind == BinaryOperatorKind.NotEqual)
                    {
                        return query.WhereNotNull(Column(binary.Left));
                    }

                    return query.Where(Column(binary.Left), Operators[binary.OperatorKind], value);
                case InNode inNode when inNode.Right is CollectionConstantNode values:
                    return query.WhereIn(Column(inNode.Left), values.Collection.Select(Value));
                case SingleValueFunctionCallNode function:
                    var arguments = function.Parameters.ToList();
                    switch (function.Name)
                    {
                        case "contains":
                            return query.WhereContains(Column(arguments[0]), Value(arguments[1]), true);
                        case "startswith":
                            return query.WhereStarts(Column(arguments[0]), Value(arguments[1]), true);
                        case "endswith":
                            return query.WhereEnds(Column(arguments[0]), Value(arguments[1]), true);
                    }

                    break;
            }

            throw new NotSupportedException($"filter {node.Kind} is not supported");
        }

        private static string Column(QueryNode node)
        {
            switch (node)
            {
                case ConvertNode convert:
                    return Column(convert.Source);
                case SingleValueOpenPropertyAccessNode property:
                    return property.Name;
                default:
                    throw new NotSupportedException($"column {node.Kind} is not supported");
            }
        }

        // MySql.Data takes a date as a DateTime.
        private static object Value(QueryNode node)
        {
            switch (node)
            {
                case ConvertNode convert:
                    return Value(convert.Source);
                case ConstantNode constant when constant.Value is Date date:
                    return (DateTime)date;
                case ConstantNode constant:
                    return constant.Value;
                default:
                    throw new NotSupportedException($"value {node.Kind} is not supported");
            }
        }
    }
}
