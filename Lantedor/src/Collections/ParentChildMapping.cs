using Lantedor.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lantedor.Collections
{
	/// <summary>
	/// A grouping where multiple parent can have multiple children
	/// </summary>
	public class ParentChildrenGroup<TParent, TChild>
	{
		public List<TParent> Parents { get; }
		public List<TChild> Children { get; }

		public ParentChildrenGroup(List<TParent> parents)
		{
			Parents = parents;
			Children = new List<TChild>();
		}
	}

	public class ParentChildrenCollection<TParent, TChild>
	{
		private Dictionary<TChild, ParentChildRelation<TParent, TChild>> m_allGroupings;

		public IEnumerable<ParentChildRelation<TParent, TChild>> AllRelations => m_allGroupings.Values;

		public ParentChildrenCollection(IEqualityComparer<TChild> comparer = null)
		{
			m_allGroupings = new Dictionary<TChild, ParentChildRelation<TParent, TChild>>(comparer ?? LantedorEqualityComparer<TChild>.Default);
		}

		/// <summary>
		/// Adds <paramref name="parent"/> as a new parent for <paramref name="child"/>.
		/// If <paramref name="child"/> is already in the collection, one parent is appended to the existing list of parents
		/// If <paramref name="child"/> is new, a new parent-child relationship is created
		/// </summary>
		public void AddRelation(TParent parent, TChild child)
		{
			if (!m_allGroupings.TryGetValue(child, out var relation))
			{
				m_allGroupings[child] = relation = new ParentChildRelation<TParent, TChild>(child);
			}

			relation.AddParent(parent);
		}

		/// <summary>
		/// Adds <paramref name="parents"/> as parents for <paramref name="childrenWithThoseParents"/>.
		/// If a child is already in the collection, the new parents will be appended to the existing list of parents
		/// If a child is new, a new parent-child relationship is created
		/// </summary>
		public void AddRelations(IEnumerable<TParent> parents, IEnumerable<TChild> childrenWithThoseParents)
		{
			foreach (var c in childrenWithThoseParents)
			{
				if (!m_allGroupings.TryGetValue(c, out var relation))
				{
					m_allGroupings[c] = relation = new ParentChildRelation<TParent, TChild>(c);
				}

				relation.AddParents(parents);
			}
		}

		/// <summary>
		/// Adds <paramref name="parents"/> as parent for single <paramref name="child"/>.
		/// If the child is already in the collection, the new parents will be appended to the existing list of parents
		/// If the child is new, a new parent-child relationship is created
		/// </summary>
		public void AddRelations(IEnumerable<TParent> parents, TChild child)
		{
			if (!m_allGroupings.TryGetValue(child, out var relation))
			{
				m_allGroupings[child] = relation = new ParentChildRelation<TParent, TChild>(child);
			}

			relation.AddParents(parents);
		}
	}

	public class ParentChildRelation<TParent, TChild>
	{
		public List<TParent> Parents { get; }
		public int ParentsCumulativeHashcode { get; private set; }
		public List<TChild> Children { get; }

		public ParentChildRelation(TChild child)
		{
			Children = new List<TChild>(capacity: 1) { child };

			Parents = new List<TParent>();
		}

		public ParentChildRelation(IEnumerable<TChild> children)
		{
			Parents = new List<TParent>();

			// This makes a copy of the collection
			Children = children.ToList();
		}

		public void AddParent(TParent parent)
		{
			Parents.Add(parent);
			ParentsCumulativeHashcode ^= parent.GetHashCode();
		}

		public void AddParents(IEnumerable<TParent> parents)
		{
			var initialCount = Parents.Count;
			Parents.AddRange(parents);
			for (int i = initialCount; i < Parents.Count; i++)
			{
				ParentsCumulativeHashcode ^= Parents[i].GetHashCode();
			}
		}
	}

	public static class ParentChildRelationGrouper
	{
		/// <summary>
		/// <para>Makes groups of children that all have the same set of parents. If you had this data structure:</para>
		/// <para>Parent1, ChildA</para>
		/// <para>Parent2, ChildB</para>
		/// <para>Parent3, ChildB</para>
		/// <para>This would return a result structured like so:</para>
		/// <para>Parent1 => ChildA</para>
		/// <para>Parent2 & Parent3 => ChildB</para>
		/// <para>The key difference is that, in the result, two parents can have multiple children whereas in the original data, one child could only have one parent</para>
		/// </summary>
		public static List<ParentChildrenGroup<TParent, TChild>> CreateGroupsOfCommonParents<TParent, TChild>(IEnumerable<ParentChildRelation<TParent, TChild>> relations)
			where TParent : IEquatable<TParent>
		{
			return CreateGroupsOfCommonParents(relations, parentComparer: null);
		}

		/// <summary>
		/// <para>Makes groups of children that all have the same set of parents. If you had this data structure:</para>
		/// <para>Parent1, ChildA</para>
		/// <para>Parent2, ChildB</para>
		/// <para>Parent3, ChildB</para>
		/// <para>This would return a result structured like so:</para>
		/// <para>Parent1 => ChildA</para>
		/// <para>Parent2 & Parent3 => ChildB</para>
		/// <para>The key difference is that, in the result, two parents can have multiple children whereas in the original data, one child could only have one parent</para>
		/// </summary>
		public static List<ParentChildrenGroup<TParent, TChild>> CreateGroupsOfCommonParents<TParent, TChild>(IEnumerable<ParentChildRelation<TParent, TChild>> relations, IEqualityComparer<TParent> parentComparer)
		{
			if (parentComparer == null)
			{
				parentComparer = LantedorEqualityComparer<TParent>.Default;
			}

			var childGroupings = new Dictionary<int, List<ParentChildrenGroup<TParent, TChild>>>();

			foreach (var entityPartitionInfo in relations)
			{
				var parentsHashcode = entityPartitionInfo.Parents.Aggregate(0, (h, p) => h ^ parentComparer.GetHashCode(p));
				if (!childGroupings.TryGetValue(parentsHashcode, out var childGroupPossibilities))
				{
					childGroupings[parentsHashcode] = childGroupPossibilities = new List<ParentChildrenGroup<TParent, TChild>>();
				}

				ParentChildrenGroup<TParent, TChild> group = null;
				foreach (var childGroupPossibility in childGroupPossibilities)
				{
					if (childGroupPossibility.Parents.Count == entityPartitionInfo.Parents.Count && childGroupPossibility.Parents.All(p => entityPartitionInfo.Parents.Contains(p, parentComparer)))
					{
						group = childGroupPossibility;
						break;
					}
				}

				if (group == null)
				{
					childGroupPossibilities.Add(group = new ParentChildrenGroup<TParent, TChild>(entityPartitionInfo.Parents));
				}

				group.Children.AddRange(entityPartitionInfo.Children);
			}

			List<ParentChildrenGroup<TParent, TChild>> mutualParentGroups = null;
			foreach (var childGroupsPerHash in childGroupings.Values)
			{
				if (mutualParentGroups == null)
				{
					mutualParentGroups = childGroupsPerHash;
				}
				else
				{
					mutualParentGroups.AddRange(childGroupsPerHash);
				}
			}

			return mutualParentGroups ?? new List<ParentChildrenGroup<TParent, TChild>>();
		}
	}
}
