/*
 * Collects layers that are about to change and, after each change, passes the collected set to a
 * debouncer. The debouncer's callback locks the set, refreshes those layers by color on their
 * document in one batch, then empties it. Dispose detaches both document handlers and disposes the
 * debouncer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlbeDor.Core;

namespace AlbeDor.Runtime;

public class LayerChangeManager:IDisposable
{
    public LcDocument Document;
    public HashSet<LcLayer> Layers=new();
    Debouncer<HashSet<LcLayer>> debouncer;

    public LayerChangeManager(LcDocument doc)
    {
        Document=doc;
        Document.OnLayerCgBefore+=OnLayerChangeBefore;
        Document.OnLayerCgAfter+=OnLayerChangeAfter;
        debouncer=new Debouncer<HashSet<LcLayer>>(layers=>
        {
            lock(layers)
            {
                Excute(layers);
                layers.Clear();
            }
        }, 2000);
    }

    void OnLayerChangeBefore(LcLayer lcLayer)
    {
        lock(Layers)
            Layers.Add(lcLayer);
    }

    void OnLayerChangeAfter(LcLayer lcLayer)
    {
        if(Layers.Count>0)
            debouncer.Trigger(Layers);
    }

    public void Dispose()
    {
        Document.OnLayerCgBefore-=OnLayerChangeBefore;
        Document.OnLayerCgAfter-=OnLayerChangeAfter;
        debouncer.Dispose();
    }

    public static void Excute(HashSet<LcLayer> layers)
    {
        // Needs a non-empty set: the document of the first layer refreshes every layer in the set.
        layers.FirstOrDefault().Document.RefershLayersByColor(layers.ToArray());
    }
}
