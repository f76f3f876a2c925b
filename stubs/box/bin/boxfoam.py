# Stand-in for the gateway box: how its own programs read /data/config.cfg, through the FOAM
# stand-in library (a copy of stubs/foam/libfoam64.so in /box/lib).
#   boxfoam.py get FILE NAME DEFAULT   prints the string member NAME (a dotted path)
#   boxfoam.py channels FILE           prints "slot.index type cfgvalid bchannels" per Box.DChannel
import ctypes
import sys

V = ctypes.c_void_p
lib = ctypes.CDLL("/box/lib/libfoam64.so")
lib.FoamReadBuffer.restype = V
lib.FoamReadBuffer.argtypes = [ctypes.c_char_p]
lib.FoamSelectSubUnit.restype = V
lib.FoamSelectSubUnit.argtypes = [ctypes.c_char_p, ctypes.c_int, ctypes.POINTER(V)]
lib.FoamSelectString.argtypes = [ctypes.POINTER(ctypes.c_char_p), ctypes.c_char_p, ctypes.c_int, ctypes.POINTER(V)]
lib.FoamSelectBool.argtypes = [ctypes.POINTER(ctypes.c_int), ctypes.c_char_p, ctypes.c_int, ctypes.POINTER(V)]
lib.FoamSelectUShort.argtypes = [ctypes.POINTER(ctypes.c_uint16), ctypes.c_char_p, ctypes.c_int, ctypes.POINTER(V)]
lib.FoamGetFirstIndex.argtypes = [V, ctypes.c_char_p, ctypes.POINTER(V)]
lib.FoamGetNextIndex.argtypes = [ctypes.POINTER(V)]


def units(u):
    return (V * 2)(u, None)


def load(path):
    with open(path, "rb") as f:
        return lib.FoamReadBuffer(f.read())


def get(u, name, default, kind="String"):
    val = {"String": ctypes.c_char_p, "Bool": ctypes.c_int, "UShort": ctypes.c_uint16}[kind]()
    if not u or not getattr(lib, "FoamSelect" + kind)(ctypes.byref(val), name.encode(), 0, units(u)):
        return default
    return val.value.decode() if kind == "String" else val.value


def channels(root):
    box = lib.FoamSelectSubUnit(b"Box", 0, units(root)) if root else None
    en = V()
    i = lib.FoamGetFirstIndex(box, b"DChannel", ctypes.byref(en)) if box else -1
    while i >= 0:
        ch = lib.FoamSelectSubUnit(b"DChannel", i, units(box))
        yield (get(ch, "IlidSlot", "1") + "." + get(ch, "IlidIndex", "?"), get(ch, "IlidType", ""),
               get(ch, "CfgValid", 0, "Bool"), get(ch, "BChannelNum", 0, "UShort"))
        i = lib.FoamGetNextIndex(ctypes.byref(en))


if __name__ == "__main__":
    if sys.argv[1] == "get":
        print(get(load(sys.argv[2]), sys.argv[3], sys.argv[4]))
    elif sys.argv[1] == "channels":
        for c in channels(load(sys.argv[2])):
            print("%s %s %d %d" % c)
