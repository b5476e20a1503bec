/*
 * Declares a cache of objects grouped by type and keyed by id. It offers lookups by predicate or
 * id, writes that notify subscribers, per-id and per-type subscriptions, and purging. The paired
 * predicate overloads take both the expression and its compiled delegate, so a caller that already
 * compiled it avoids compiling again.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace SolmeTix.LazyProvider;

public interface ILazyObjectProvider
{
	T FindObject<T>(Expression<Func<T, bool>> predicate) where T : class;
	T FindObject<T>(Expression<Func<T, bool>> predicate, Func<T, bool> compiledPredicate) where T : class;

	/// <param name="predicate"> if null then FindAll implements as of GetAll</param>
	T[] FindAll<T>(Expression<Func<T, bool>> predicate=null) where T : class;
	T[] FindAll<T>(Expression<Func<T, bool>> predicate, Func<T, bool> compiledPredicate) where T : class;
	T GetObject<T>(object id) where T : class;
	void Update<T>(object id, T obj) where T : class;
	void Update<T>(KeyValuePair<object, T>[] objects) where T : class;
	/// <summary>
	/// The update delegate runs on an existing object and create runs when none exists; passing
	/// null for either skips that branch.
	/// </summary>
	T UpdateOrCreateObject<T>(object id, Action<T> update, Func<T> create) where T : class;
	T UpdateIfExist<T>(object id, Action<T> update) where T : class;
	T CreateIfNotExist<T>(object id, Func<T> create) where T : class;
	void SubscribeOnAllUpdates<T>(LazyObjectUpdated<T> handler) where T : class;
	void UnSubscribeOfAllUpdates<T>(LazyObjectUpdated<T> handler) where T : class;
	void SubscribeOnUpdates<T>(object id, LazyObjectUpdated<T> handler) where T : class;
	void UnSubscribeOfUpdates<T>(object id, LazyObjectUpdated<T> handler) where T : class;
	void DropData<T>();
	void PudgeAllUnreferencedObjects();
	void PudgeUnreferencedObjects<T>() where T : class;
}
