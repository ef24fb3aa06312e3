// Stand-in for BepInEx: no namespace anchors are needed any more; every BepInEx namespace the plug-in imports holds its types.
