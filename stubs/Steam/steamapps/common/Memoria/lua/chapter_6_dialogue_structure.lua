-- chapter 6
dialogue = {
  { speaker = "sabine", text = "I remember this place." },
  { speaker = "bryan", text = "You were here before?" },
}
