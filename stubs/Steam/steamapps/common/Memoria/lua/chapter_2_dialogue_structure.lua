-- chapter 2
dialogue = {
  { speaker = "sabine", text = "The door is locked." },
  { speaker = "bryan", text = "Then we need the key." },
}
