/*
 * Builds design-time descriptions of OData services in two ways. The first reads a CSDL metadata
 * document and turns its entity, complex, enum, singleton and operation elements into ODataService
 * data with CLR-ready names. The second reads compiled C# code, finds service classes whose
 * constructor takes IHttpClientFactory or IConfiguration and that have
 * Task<ODataServiceResult<...>> methods, and reads their entity types through Roslyn symbols. In
 * InferOData the action and function lists are shared: ToEntity removes the operations it binds to
 * an entity, and the service level sees whatever remains. GetServices and GetEntities both start
 * from GetServiceSymbols, and GetEntities ends with Link, which joins entities by matching
 * property types to entity names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.Extensions.Configuration;
using Microsoft.OData.Edm;
using Microsoft.OData.Edm.Csdl;
using Radzen.Design;

namespace Radzen.Server
{
    public class ODataParser
    {
        /// <summary>
        /// Checks in order for structured, entity-reference and enum types, returning the full name
        /// of the underlying definition. Any other reference falls back to its own full name.
        /// </summary>
        private static string GetType(IEdmTypeReference type)
        {
            if (type.IsStructured())
            {
                return type.AsStructured().FullName();
            }

            if (type.IsEntityReference())
            {
                return type.AsEntityReference().EntityType().FullName();
            }

            if (type.IsEnum())
            {
                return type.AsEnum().FullName();
            }
            
            return type.FullName();
        }

        /// <summary>
        /// When the metadata fails to parse, only Errors is filled. A null clientCompilation leaves
        /// the selected singletons, functions and actions null.
        /// </summary>
        public ODataService InferOData(Microsoft.CodeAnalysis.CSharp.CSharpCompilation? clientCompilation, CSharpCompilation serverCompilation, string @namespace, string name, string metadata)
        {
            using var reader = System.Xml.XmlReader.Create(new StringReader(metadata));

            if (CsdlReader.TryParse(reader, out var model, out var errors))
            {
                // For example, namespace "App" and name "Northwind" give "App.Models.Northwind".
                // Unbound operations and the selected-entity lookup use this value, while ToEntity
                // receives the bare @namespace.
                var modelNamespace = $"{@namespace}.Models.{name}";
                // These lists are mutated by ToEntity, which removes the bound operations it
                // claims. The singleton and schema loops must therefore run before the
                // service-level conversion below.
                var edmActions = model.SchemaElements.OfType<IEdmAction>().ToList();
                var edmFunctions = model.SchemaElements.OfType<IEdmFunction>().ToList();
                var edmEnums = model.SchemaElements.OfType<IEdmEnumType>().ToList();

                var singletons = new List<ODataSingleton>();
                var entities = new List<ODataEntity>();

                // Singletons go through ToEntity before the schema loop. Operations bound to a
                // singleton's entity type are removed from the shared lists here, so they are no
                // longer available when the same type is met in the loop.
                foreach (var edmSingleton in model.EntityContainer.Singletons())
                {
                    var edmSingletonEntity = ToEntity(edmSingleton.EntityType(), @namespace, edmSingleton.Path.Path, model, edmActions, edmFunctions);
                    // Only the name, path, type and properties of the converted entity are copied.
                    // Each binding pairs a navigation path with its target's full entity type
                    // name.
                    var singleton = new ODataSingleton
                    {
                        Name = edmSingleton.Name,
                        ClrName = edmSingletonEntity.ClrName,
                        Path = edmSingletonEntity.Path,
                        Type = edmSingletonEntity.Type,
                        Properties = edmSingletonEntity.Properties,
                        Bindings = edmSingleton.NavigationPropertyBindings.Select(b => new ODataSingletonBinding
                        {
                            Path = b.Path.Path,
                            Type = b.Target.EntityType().FullName()
                        }).ToList()
                    };

                    singletons.Add(singleton);
                }

                // Materialized once, because it is searched for every entity type below.
                var edmEntitySets = model.EntityContainer.EntitySets().ToList();

                foreach (var edmSchemaElement in model.SchemaElements)
                {
                    if (edmSchemaElement is IEdmEntityType edmEntity)
                    {
                        // Only the first set of a matching type is used. A type with no set gets a
                        // null path and a null EntitySetName.
                        var edmEntitySet = edmEntitySets.FirstOrDefault(es => es.EntityType().FullName() == edmEntity.FullName());
                        var entity = ToEntity(edmEntity, @namespace, edmEntitySet?.Path.Path, model, edmActions, edmFunctions);

                        entity.EntitySetName = edmEntitySet != null ? edmEntitySet.Name.PascalCase() : null;
                        entities.Add(entity);
                    }
                    else if (edmSchemaElement is IEdmComplexType edmComplexEntity)
                    {
                        // Passed to ToODataProperty so that a property whose PascalCase name
                        // equals the type name can be renamed.
                        var enclosingType = edmComplexEntity.Name.PascalCase();

                        // Complex types get no path, keys, operations or relations.
                        var complexEntity = new ODataEntity
                        {
                            Name = edmComplexEntity.Name,
                            ClrName = enclosingType,
                            Type = edmComplexEntity.FullName(),
                            Abstract = edmComplexEntity.IsAbstract,
                            BaseType = edmComplexEntity.BaseComplexType()?.FullName(),
                            Properties = edmComplexEntity.Properties().Select(p => ToODataProperty(p, enclosingType, @namespace)).ToList()
                        };

                        entities.Add(complexEntity);
                    }
                }

                // Whatever the entity passes left unclaimed becomes service-level operations,
                // using the model namespace.
                var actions = edmActions.Select(action => ToAction(model, modelNamespace, action)).ToList();
                var functions = edmFunctions.Select(function => ToFunction(model, modelNamespace, function)).ToList();
                var enums = edmEnums.Select(ToEnum).ToList();

                // Looks for a type named, for example, "NorthwindService" that passes
                // IsODataService. Its methods decide which singletons, functions and actions count
                // as selected.
                var serviceSymbol = clientCompilation?.GetSymbolsWithName(s => s == name + "Service", SymbolFilter.Type).OfType<INamedTypeSymbol>().FirstOrDefault(IsODataService);

                // Entities are sorted by full type name and operations and singletons by name;
                // enums keep schema order.
                return new ODataService
                {
                    Entities = entities.OrderBy(e => e.Type),
                    Enums = enums,
                    Actions = actions.OrderBy(e => e.Name),
                    Functions = functions.OrderBy(e => e.Name),
                    Singletons = singletons.OrderBy(e => e.Name),
                    SelectedEntities = ParseSelectedEntities(serverCompilation, modelNamespace),
                    SelectedSingletons = ParseSelectedSingletons(serviceSymbol, singletons),
                    SelectedFunctions = ParseSelectedMethods(serviceSymbol, functions),
                    SelectedActions = ParseSelectedMethods(serviceSymbol, actions)
                };
            }
            else
            {
                return new ODataService
                {
                    Errors = errors.Select(e => e.ErrorMessage)
                };
            }
        }

        /// <summary>
        /// C# forbids a member with the same name as its enclosing type. A property "order" on type
        /// "Order" therefore becomes "Order1".
        /// </summary>
        private static ODataProperty ToODataProperty(IEdmProperty edmProperty, string enclosingType, string @namespace)
        {
            var propName = edmProperty.Name.PascalCase();

            if (propName == enclosingType)
            {
                propName += "1";
            }

            var property = new ODataProperty
            {
                Name = edmProperty.Name,
                ClrName = propName,
                Type = edmProperty.Type.FullName(),
                Nullable = edmProperty.Type.IsNullable,
            };

            // ClrType works on the object built above, so Type must hold the EDM full name before
            // this line replaces it with the CLR type.
            property.Type = property.ClrType(@namespace);

            return property;
        }

        /// <summary>
        /// Each member keeps its EDM name and numeric value; only the enum itself gets a PascalCase
        /// CLR name.
        /// </summary>
        private static ODataEnum ToEnum(IEdmEnumType edmEnum)
        {
            return new ODataEnum
            {
                Name = edmEnum.Name,
                ClrName = edmEnum.Name.PascalCase(),
                Type = edmEnum.FullName(),
                Members = edmEnum.Members.Select(m => new ODataEnumMember
                {
                    Name = m.Name,
                    Value = m.Value.Value
                })
            };
        }

        private static ODataEntity ToEntity(IEdmEntityType edmEntity, string @namespace, string? path, IEdmModel model, List<IEdmAction> edmActions, List<IEdmFunction> edmFunctions)
        {
            // A bound action belongs to this entity when any parameter is the entity or a
            // collection of it. Removing it from the caller's list stops it from appearing again
            // at service level or on a later entity.
            var entityActions = edmActions.Where(a => a.IsBound && a.Parameters.Any(p => IsBound(p, edmEntity))).ToList();
            
            foreach (var item in entityActions)
            {
                edmActions.Remove(item);
            }

            var entityFunctions = edmFunctions.Where(f => f.IsBound && f.Parameters.Any(p => IsBound(p, edmEntity))).ToList();

            foreach (var item in entityFunctions)
            {
                edmFunctions.Remove(item);
            }

            var entity = new ODataEntity
            {
                Name = edmEntity.Name,
                ClrName = edmEntity.Name.PascalCase(),
                Path = path,
                Type = edmEntity.FullName(),
                Abstract = edmEntity.IsAbstract,
                BaseType = edmEntity.BaseEntityType()?.FullName(),
                Actions = entityActions.Select(action => ToAction(model, @namespace, action, edmEntity)).ToList(),
                Functions = entityFunctions.Select(function => ToFunction(model, @namespace, function, edmEntity)).ToList(),
            };
            var properties = new List<ODataProperty>();
            var relations = new List<Relation>();

            foreach (var edmProperty in edmEntity.Properties())
            {
                // The key is read from the type that declares the property, so properties
                // inherited from a base entity are still marked as keys. When that type is not an
                // entity type, the current entity is used instead.
                var edmEntityDeclaredKey = (edmProperty.DeclaringType as IEdmEntityType ?? edmEntity).DeclaredKey;

                var property = ToODataProperty(edmProperty, entity.ClrName, @namespace);

                // DeclaredKey can be null, for instance on a derived type without its own key, and
                // then the property is not a key.
                property.Key = edmEntityDeclaredKey != null && edmEntityDeclaredKey.Contains(edmProperty);

                properties.Add(property);

                // Navigation properties are kept in the property list as well; only those with a
                // referential constraint also yield a relation.
                if (edmProperty is IEdmNavigationProperty navigationProperty)
                {
                    var referentialConstraint = navigationProperty.ReferentialConstraint;

                    if (referentialConstraint != null && referentialConstraint.PropertyPairs.Any())
                    {
                        var propertyPairs = referentialConstraint.PropertyPairs;
                        // The principal type is taken from the declaring type of the first pair's
                        // principal property.
                        var principalEntityType = (IEdmEntityType)propertyPairs.Select(p => p.PrincipalProperty).FirstOrDefault()?.DeclaringType;
                        // Finds the principal's navigation property back to this entity,
                        // unwrapping collections. For example, Order.Customer constrained on
                        // CustomerID finds Customer.Orders, a collection of Order, and yields
                        // "Orders".
                        var navigationPropertyName = principalEntityType?.NavigationProperties().Where(np => np.Type.Definition.AsElementType().FullTypeName() == edmEntity.FullTypeName()).FirstOrDefault()?.Name;

                        // A relation is recorded only when the principal has such a
                        // back-navigation.
                        if (principalEntityType != null && navigationPropertyName != null && propertyPairs != null && edmEntity != null)
                        {
                            // ClrName keeps the raw EDM navigation name, while the other names are
                            // PascalCased.
                            relations.Add(new Relation
                            {
                                ClrName = navigationProperty.Name,
                                NavigationClrName = navigationPropertyName.PascalCase(),
                                PrincipalKeys = propertyPairs.Select(p => p.PrincipalProperty.Name),
                                ForeignKeys = propertyPairs.Select(p => p.DependentProperty.Name),
                                TableClrName = edmEntity.Name.PascalCase(),
                                PrincipalTableClrName = principalEntityType.Name.PascalCase()
                            });
                        }
                    }
                }
            }

            entity.Properties = properties;
            entity.Relations = relations;

            return entity;
        }


        /// <summary>
        /// Compares type definitions directly, against either the parameter's type or its
        /// collection element type.
        /// </summary>
        private static bool IsBound(IEdmOperationParameter p, IEdmEntityType entity)
        {
            if (!p.Type.IsCollection())
            {
                return p.Type.Definition == entity;
            } 
            else
            {
                return p.Type.AsCollection().ElementType().Definition == entity;
            }
        }

        /// <summary>
        /// edmEntity is null for unbound functions. IsBound is only evaluated for bound ones,
        /// because the condition short-circuits.
        /// </summary>
        private static ODataFunction ToFunction(IEdmModel edmModel, string @namespace, IEdmFunction edmFunction, IEdmEntityType? edmEntity = null)
        {
            // The binding parameter is dropped so that only the parameters a caller supplies
            // appear in the path and the parameter list.
            var parameters = edmFunction.IsBound ? edmFunction.Parameters.Where(p => !IsBound(p, edmEntity)) : edmFunction.Parameters;

            return new ODataFunction
            {
                Name = edmFunction.Name,
                Path = GetPath(edmModel, edmEntity, edmFunction, parameters),
                ReturnType = GetType(edmFunction.ReturnType).MakeClrType(@namespace),
                Parameters = ToParameters(@namespace, parameters)
            };
        }

        /// <summary>
        /// ClrName is first made a valid identifier candidate and then camelCased, so the parameter
        /// can serve as a C# argument name.
        /// </summary>
        private static List<ODataParameter> ToParameters(string @namespace, IEnumerable<IEdmOperationParameter> parameters)
        {
            return parameters.Select(p => new ODataParameter
            {
                Name = p.Name,
                ClrName = Template.ToCandidateIdentifier(p.Name).CamelCase(),
                Type = GetType(p.Type).MakeClrType(@namespace)
            }).ToList();
        }

        private static ODataAction ToAction(IEdmModel edmModel, string @namespace, IEdmAction edmAction, IEdmEntityType? edmEntity = null)
        {
            // As for functions, the binding parameter (the entity or a collection of it) is
            // dropped, so only caller-supplied parameters are kept.
            var parameters = edmAction.IsBound ? edmAction.Parameters.Where(p => !IsBound(p, edmEntity)) : edmAction.Parameters;

            return new ODataAction
            {
                Name = edmAction.Name,
                Path = GetPath(edmModel, edmEntity, edmAction, parameters),
                Parameters = ToParameters(@namespace, parameters)
            };
        }

        /// <summary>
        /// For example, a function "Top" bound to an entity in set "Products" with parameter
        /// "count" gives "Products/Top(count={count})". An unbound action with no parameters gives
        /// just its name. A bound operation whose entity has no set gets no set prefix.
        /// </summary>
        private static string GetPath(IEdmModel edmModel, IEdmEntityType? edmEntityType, IEdmOperation edmOperation, IEnumerable<IEdmOperationParameter> parameters)
        {
            StringBuilder sb = new StringBuilder();

            if (edmOperation.IsBound)
            {
                var selfType = edmEntityType.FullName();
                var entitySet = edmModel.EntityContainer.EntitySets().FirstOrDefault(es => es.EntityType().FullName() == selfType);

                if (entitySet != null)
                {
                    sb.Append(entitySet.Name);
                    sb.Append('/');
                }
            }

            sb.Append(edmOperation.Name);

            if (parameters.Any())
            {
                sb.Append('(');
                // The tripled braces in the interpolation emit a literal {name} placeholder after
                // each name=.
                sb.Append(string.Join(", ", parameters.Select(p => $"{p.Name}={{{p.Name}}}")));
                sb.Append(')');
            }

            return sb.ToString();
        }

        /// <summary>
        /// Each service class found in the compilation becomes one ODataService holding only its
        /// URL, proxy flag, name and authorization.
        /// </summary>
        public IReadOnlyList<ODataService> GetServices(CSharpCompilation compilation, IConfiguration configuration)
        {
            return GetServiceSymbols(compilation, configuration).Select(symbol => ParseService(compilation, symbol, configuration)).ToList();
        }

        private ODataService ParseService(CSharpCompilation compilation, INamedTypeSymbol symbol, IConfiguration configuration)
        {
            // "NorthwindService" becomes "Northwind"; Replace removes every occurrence of
            // "Service", not just the suffix.
            var name = symbol.Name.Replace("Service", "");
            var authorization = RestParser.ParseAuthorization(name, configuration);
            var url = GetUrl(symbol, configuration);
            // Only the first declaring syntax tree is used to get the semantic model for the
            // method paths.
            var model = compilation.GetSemanticModel(symbol.DeclaringSyntaxReferences.FirstOrDefault()!.SyntaxTree);
            var route = name.ToLowerInvariant();
            // The service counts as proxied when any method's parsed path starts with, for
            // example, "api/proxy/northwind".
            var proxy = symbol.GetMembers().OfType<IMethodSymbol>().Any(method =>
            {
                return RestParser.ParsePath(model, method)?.StartsWith($"api/proxy/{route}") == true;
            });

            return new ODataService
            {
                Url = url,
                Proxy = proxy,
                Name = name,
                Authorization = authorization
            };
        }

        /// <summary>
        /// Collects the simple names of all types declared directly in the model namespace. Null
        /// means either no compilation or no such types.
        /// </summary>
        private IEnumerable<string> ParseSelectedEntities(CSharpCompilation? compilation, string @namespace)
        {
            var names = compilation?.GetSymbolsWithName(type => true, SymbolFilter.Type)
                .Where(s => s.ContainingNamespace.ToString() == @namespace)
                .Select(s => s.Name)
                .ToList();

            return names?.Any() == true ? names : null;
        }

        private IEnumerable<string> ParseSelectedSingletons(INamedTypeSymbol? serviceSymbol, IEnumerable<ODataSingleton> singletons)
        {
            if (serviceSymbol != null)
            {
                var methods = serviceSymbol.GetMembers().OfType<IMethodSymbol>();

                // A singleton counts as selected when the service has a Get method for it, for
                // example "me" matches "GetMe".
                return singletons.Where(s => methods.Any(m => m.Name == $"Get{s.Name.PascalCase()}")).Select(s => s.Name).ToList();
            }

            return null;
        }

        /// <summary>
        /// An operation counts as selected when the service has a method with its PascalCase name.
        /// Only names are compared, not parameters.
        /// </summary>
        private IEnumerable<string> ParseSelectedMethods(INamedTypeSymbol? serviceSymbol, IEnumerable<IODataMethod> functions)
        {
            if (serviceSymbol != null)
            {
                var methods = serviceSymbol.GetMembers().OfType<IMethodSymbol>();

                return functions.Where(f =>
                {
                    var name = f.Name.PascalCase();

                    return methods.Any(m => m.Name == name);
                }).Select(s => s.Name).ToList();
            }

            return null;
        }
        
        private IEnumerable<INamedTypeSymbol> GetServiceSymbols(CSharpCompilation compilation, IConfiguration configuration)
        {
            // The result is lazy. Candidates must end in "Service" under an ordinal comparison, be
            // OData services and have a non-empty configured URL.
            return compilation.GetSymbolsWithName(name => name.EndsWith("Service", StringComparison.Ordinal), SymbolFilter.Type)
                .Cast<INamedTypeSymbol>()
                .Where(IsODataService)
                .Where(symbol => HasUrl(symbol, configuration));
        }

        private bool HasUrl(INamedTypeSymbol symbol, IConfiguration configuration)
        {
            var url = GetUrl(symbol, configuration);

            return !string.IsNullOrEmpty(url);
        }

        /// <summary>
        /// A constructor taking a parameter whose type is named IConfiguration marks the service as
        /// using the older configuration key.
        /// </summary>
        private bool IsLegacy(INamedTypeSymbol serviceSymbol)
        {
            return serviceSymbol.Constructors.Any(c => c.Parameters.Any(p => p.Type.Name == "IConfiguration"));
        }

        internal string GetUrl(INamedTypeSymbol symbol, IConfiguration configuration)
        {
            var legacy = IsLegacy(symbol);
            var name = symbol.Name.Replace("Service", "");

            // For "NorthwindService" the non-legacy key is "Northwind:Url", a nested configuration
            // section, and the legacy key is "NorthwindBaseUri".
            if (!legacy)
            {
                return configuration.GetValue<string>($"{name}:Url");
            }

            return configuration.GetValue<string>($"{name}BaseUri");
        }

        internal bool IsODataService(INamedTypeSymbol serviceSymbol)
        {
            // Types are matched by simple name only, so any namespace qualifies. A matching
            // constructor alone is not enough; at least one OData method is also required.
            if (serviceSymbol.Constructors.Any(c => c.Parameters.Any(p => p.Type.Name == "IHttpClientFactory" || p.Type.Name == "IConfiguration")))
            {
                return serviceSymbol.GetMembers().OfType<IMethodSymbol>().Any(IsODataMethod);
            }

            return false;
        }

        private bool IsODataMethod(IMethodSymbol methodSymbol)
        {
            // Only a type named Task with exactly one type argument named ODataServiceResult
            // qualifies; a non-generic Task does not.
            if (methodSymbol.ReturnType is INamedTypeSymbol namedReturnType && namedReturnType.Name == "Task")
            {
                if (namedReturnType.TypeArguments.Length == 1)
                {
                    return namedReturnType.TypeArguments[0].Name == "ODataServiceResult";
                }
            }

            return false;
        }

        public IReadOnlyList<Entity> GetEntities(Microsoft.CodeAnalysis.CSharp.CSharpCompilation compilation, IConfiguration configuration)
        {
            if (compilation == null)
            {
                return new List<Entity>();
            }

            // Entities from all services are flattened before linking, so that a property can
            // refer to an entity read from a different service.
            var entities = GetServiceSymbols(compilation, configuration).SelectMany(symbol => ParseEntities(compilation!, symbol)).ToList();

            return Link(entities);
        }

        /// <summary>
        /// Links each entity's navigation properties and relations to the entities they name.
        /// </summary>
        internal static List<Entity> Link(List<Entity> entities)
        {
            // Links each non-collection property whose type string equals another entity's simple
            // name. The first entity with that name wins when names repeat.
            foreach (var entity in entities)
            {
                foreach (var property in entity.Properties.Where(p => !p.Type.Contains("IEnumerable")))
                {
                    var principalEntity = entities.FirstOrDefault(e => e.Name == property.Type);

                    if (principalEntity != null)
                    {
                        var principalKeys = principalEntity.Properties.Where(p => p.Key).Select(p => p.Name);

                        // Relations here come from [ForeignKey] properties in ParseEntity, whose
                        // principal side was left empty. Matching is by property name.
                        var relation = entity.Relations.FirstOrDefault(r => r.ClrName == property.Name);

                        if (relation != null)
                        {
                            // The back-navigation is found by exact type text, for example
                            // "IEnumerable<Order>" on the principal.
                            relation.NavigationClrName = principalEntity.Properties.Where(p => p.Type == "IEnumerable<" + entity.Name + ">").FirstOrDefault()?.Name;
                            relation.PrincipalKeys = principalKeys;
                            relation.PrincipalTableClrName = principalEntity!.Name;
                        }

                        // The display property is the principal's first string-typed property, or
                        // null if it has none.
                        property.EntitySetName = principalEntity.EntitySetName;
                        property.RelatedDisplayProperty = principalEntity.Properties.Where(p => p.Type == "string").FirstOrDefault()?.Name;
                    }
                }
            }

            return entities;
        }

        /// <summary>
        /// This is an iterator, so entities are produced only as the caller enumerates them.
        /// </summary>
        private IEnumerable<Entity> ParseEntities(CSharpCompilation compilation, INamedTypeSymbol service)
        {
            var methods = service.GetMembers().OfType<IMethodSymbol>().Where(IsODataMethod);

            foreach (var methodSymbol in methods)
            {
                // Unwraps Task<ODataServiceResult<T>> to T. IsODataMethod has already checked the
                // outer two layers by name.
                var entityType = ((methodSymbol.ReturnType as INamedTypeSymbol).TypeArguments[0] as INamedTypeSymbol).TypeArguments[0] as INamedTypeSymbol;

                var declaration = entityType.DeclaringSyntaxReferences.FirstOrDefault();

                // Entity types without source declarations in the compilation are skipped.
                if (declaration != null)
                {
                    var model = compilation.GetSemanticModel(declaration.SyntaxTree);

                    var entity = ParseEntity(model, entityType);

                    // "GetOrders" becomes "Orders"; Replace removes every "Get" in the name.
                    entity.EntitySetName = methodSymbol.Name.Replace("Get", "");
                    entity.Service = GetService(service, entity, ServiceType.OData, methodSymbol.Name);
                    
                    yield return entity;
                }
            }
        }

        /// <summary>
        /// The service methods of an entity: read, then create, delete, update and get by keys when
        /// the service has them.
        /// </summary>
        internal static Service GetService(INamedTypeSymbol service, Entity entity, ServiceType serviceType, string read)
        {
            // Each optional method is null when the service has no method with the exact name. For
            // keys OrderId and ProductId the lookup name is "GetOrderByOrderIdAndProductId".
            return new Service
            {
                ServiceType = serviceType,
                Type = service.ToString(),
                Read = new EntityMethod { Name = read },
                Create = MethodOrNull(service, "Create" + entity.Name),
                Delete = MethodOrNull(service, "Delete" + entity.Name),
                Update = MethodOrNull(service, "Update" + entity.Name),
                Get = MethodOrNull(service, $"Get{entity.Name}By{string.Join("And", entity.Keys().Select(k => k.Name))}"),
            };
        }

        private static EntityMethod MethodOrNull(INamedTypeSymbol typeSymbol, string methodName)
        {
            var methodSymbol = FindMethod(typeSymbol, methodName);

            if (methodSymbol == null)
            {
                return null;
            }

            return new EntityMethod { Name = methodSymbol.Name };
        }

        /// <summary>
        /// Matches on name only; with overloads, the first member returned wins.
        /// </summary>
        private static IMethodSymbol? FindMethod(INamedTypeSymbol typeSymbol, string methodName)
        {
            return typeSymbol.GetMembers().OfType<IMethodSymbol>().FirstOrDefault(m => m.Name == methodName);
        }

        /// <summary>
        /// Relations are created from [ForeignKey] properties with empty principal keys and table
        /// name. Link fills those in once all entities are known.
        /// </summary>
        internal static Entity ParseEntity(SemanticModel model, INamedTypeSymbol typeSymbol)
        {
            var entity = new Entity
            {
                Name = typeSymbol.Name,
                Type = typeSymbol.ToString(),
                Properties = GetProperties(model, typeSymbol)
            };

            var relations = new List<Relation>();

            foreach (var propertySymbol in typeSymbol.GetMembers().OfType<IPropertySymbol>().Where(p => p.DeclaredAccessibility == Accessibility.Public))
            {
                // The attribute is recognized by its class name alone, regardless of namespace.
                var fkAttribute = propertySymbol.GetAttributes().FirstOrDefault(a => a.AttributeClass.Name == "ForeignKeyAttribute");

                if (fkAttribute != null)
                {
                    // The attribute's first argument is split on commas without trimming, so "A,B"
                    // yields "A" and "B".
                    var relation = new Relation
                    {
                        ClrName = propertySymbol.Name,
                        TableClrName = typeSymbol.Name,
                        ForeignKeys = ((string)fkAttribute.ConstructorArguments.FirstOrDefault().Value).Split(","),
                        PrincipalKeys = Enumerable.Empty<string>(),
                        PrincipalTableClrName = "",
                    };

                    relations.Add(relation);
                }
            }

            entity.Relations = relations;

            return entity;
        }

        private static IReadOnlyList<EntityProperty> GetProperties(SemanticModel model, INamedTypeSymbol typeSymbol)
        {
            // GetMembers returns only members declared on this type, so inherited public
            // properties are not listed.
            return typeSymbol.GetMembers().OfType<IPropertySymbol>().Where(p => p.DeclaredAccessibility == Accessibility.Public).Select(p => GetEntityProperty(model, typeSymbol, p)).ToList();
        }

        private static EntityProperty GetEntityProperty(SemanticModel model, INamedTypeSymbol typeSymbol, IPropertySymbol propertySymbol)
        {
            var declaration = propertySymbol.DeclaringSyntaxReferences.FirstOrDefault();
            // The type is rendered minimally relative to the property's declaration, for example
            // "IEnumerable<Order>" when its namespace is imported. Link relies on this form when
            // it compares type strings.
            var type = propertySymbol.Type.ToMinimalDisplayString(model, declaration.Span.Start);
            var key = propertySymbol.GetAttributes().Any(a => a.AttributeClass.Name == "KeyAttribute");

            // Collections, byte arrays, keys, read-only and write-only properties are not
            // editable.
            var disabled = type.Contains("IEnumerable") || type.Contains("ICollection") || type.Contains("byte[]") || key || propertySymbol.IsReadOnly || propertySymbol.IsWriteOnly;

            return new EntityProperty
            {
                Name = propertySymbol.Name,
                Type = type,
                Editable = !disabled,
                DatabaseGenerated = key,
                Key = key
            };
        }
    }
}
