// Stand-in of the game's Player: its constructor asks for the gamer's profile, and the compiler-made
// callback <.ctor>b__0 reads it. Written in IL because C# can't name a method so; built by ilasm.
.assembly extern mscorlib {}
.assembly extern CastleMinerZ {}
.assembly 'CastleMinerZ.Player' {}

.class public auto ansi beforefieldinit DNA.CastleMinerZ.Player extends [mscorlib]System.Object
{
  .field public object Profile

  .method public hidebysig specialname rtspecialname instance void .ctor(class [CastleMinerZ]DNA.Net.GamerServices.Gamer gamer) cil managed
  {
    ldarg.0
    call instance void [mscorlib]System.Object::.ctor()
    ldarg.1
    ldarg.0
    ldftn instance void DNA.CastleMinerZ.Player::'<.ctor>b__0'(class [mscorlib]System.IAsyncResult)
    newobj instance void [mscorlib]System.AsyncCallback::.ctor(object, native int)
    ldarg.1
    callvirt instance class [mscorlib]System.IAsyncResult [CastleMinerZ]DNA.Net.GamerServices.Gamer::BeginGetProfile(class [mscorlib]System.AsyncCallback, object)
    pop
    ret
  }

  .method private hidebysig instance void '<.ctor>b__0'(class [mscorlib]System.IAsyncResult result) cil managed noinlining
  {
    ldarg.0
    ldarg.1
    callvirt instance object [mscorlib]System.IAsyncResult::get_AsyncState()
    castclass [CastleMinerZ]DNA.Net.GamerServices.Gamer
    ldarg.1
    callvirt instance object [CastleMinerZ]DNA.Net.GamerServices.Gamer::EndGetProfile(class [mscorlib]System.IAsyncResult)
    stfld object DNA.CastleMinerZ.Player::Profile
    ret
  }
}
